/*
 * Drives a brightness controller over a serial line through a UTRS232 wrapper, keeping port
 * settings in fields that are loaded from and saved to a SpecificAtt XML child and edited through
 * a LightSettingForm. The constructor sets defaults and then calls LoadSetting. Initiate copies
 * the fields into the wrapper and hooks the response and timeout callbacks. Connect opens the
 * port. SetLight builds an ASCII hex frame, writes it under a lock and then waits until
 * HandleOnResponse reports a reply or the read timeout passes. SetParameter and LoadSetting change
 * only the fields, so they reach the port only through a later Initiate.
 */
using System;
using System.Timers;
using System.Threading;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.IO.Ports;

using DRAVALIN.Connect;
using DRAVALIN.CommonUtility;
using DRAVALIN.Diagnostics;

namespace DRAVALIN.Device
{
    /// <summary>
    /// Implement <c>UTLightDevice</c> to handle specific light parameters and functions.
    /// </summary>
    public class UTLight_3AM : UTLightDevice
    {
        /// <summary>
        /// Set to true by the constructor and by HandleOnResponse, and cleared by SetLight before it
        /// writes a frame. SetLight spins on it for up to m_ReadTimeout after writing a frame, so it
        /// decides how long a call can block.
        /// </summary>
        private bool m_bSendEnd;

        /// <summary>
        /// Serial wrapper behind every port operation; the property setters update it at once,
        /// while Initiate re-applies all cached fields to it and attaches the callbacks.
        /// </summary>
        private UTRS232 m_SerialPort;

        private EventWaitHandle m_WaitHandle;

        /// <summary>
        /// Settings dialog bound to this device; its OnApplySetting is wired to SaveSetting, so
        /// applying in the form writes the fields back to the XML.
        /// </summary>
        private LightSettingForm m_SettingForm;

        #region For UTBaseDevce

        /// <summary>
        /// get and set port name
        /// </summary>
        public override string PortName
        {
            get
            {
                return m_PortName;
            }

            // Updates the wrapper and the cached field together, so the getter, GetParameter and a
            // later Initiate all see the same value; nothing reaches the XML until SaveSetting
            // runs.
            set
            {
                m_SerialPort.PortName = value;
                m_PortName = value;
            }
        }

        /// <summary>
        /// get and set baudrate
        /// </summary>
        public override Int32 BaudRate
        {
            get
            {
                return m_BaudRate;
            }

            set
            {
                m_SerialPort.BaudRate = value;
                m_BaudRate = value;
            }
        }

        /// <summary>
        /// get and set parity
        /// </summary>
        public override Parity Parity
        {
            get
            {
                return (Parity)m_Parity;
            }

            // Kept as Int32 in the field because GetParameter, SetParameter and the XML attributes
            // use the integer form, and the getter casts it back to the enum.
            set
            {
                m_SerialPort.Parity = value;
                m_Parity = (Int32)value;
            }
        }

        /// <summary>
        /// get and set data bits
        /// </summary>
        public override Int32 DataBits
        {
            get
            {
                return m_DataBits;
            }

            set
            {
                m_SerialPort.DataBits = value;
                m_DataBits = value;
            }
        }

        /// <summary>
        /// get and set stop bits
        /// </summary>
        public override StopBits StopBits
        {
            get
            {
                return (StopBits)m_StopBits;
            }

            set
            {
                m_SerialPort.StopBits = value;
                m_StopBits = (Int32)value;
            }
        }

        /// <summary>
        /// get and set read time out interval (mini second).
        /// </summary>
        public override Int32 ReadTimeOut
        {
            get
            {
                return m_ReadTimeout;
            }

            // Besides configuring the wrapper, this value also bounds how long SetLight spins
            // waiting for a reply after each write.
            set
            {
                m_SerialPort.ReadTimeOut = value;
                m_ReadTimeout = value;
            }
        }

        /// <summary>
        /// get whether serial port is opened.
        /// </summary>
        public override bool IsOpen
        {
            get
            {
                // Unlike the other getters, this reads live state from the wrapper rather than a
                // cached field.
                return m_SerialPort.IsOpen;
            }
        }

        #endregion

        #region Ctor and Dtor

        /// <summary>
        /// default constructor
        /// </summary>
        public UTLight_3AM()
        {
            // No frame is outstanding yet; SetLight clears this flag before each write.
            m_bSendEnd = true;

            // Defaults that stay in effect when LoadSetting finds no SpecificAtt data, or when
            // parsing throws before reaching a field.
            m_PortName = "COM1";
            m_BaudRate = 38400;
            m_Parity = 0;
            m_DataBits = 8;
            m_StopBits = 1;
            m_ReadTimeout = 1000;

            // The new wrapper keeps its own configuration until a property setter or Initiate
            // pushes these values into it.
            m_SerialPort = new UTRS232();

            m_WaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

            // The form is created before LoadSetting so that RefleshParameter has a form to
            // refresh with the loaded values.
            m_SettingForm = new LightSettingForm(this);
            m_SettingForm.OnApplySetting = new LightSettingForm.DelegateOnApplySetting(SaveSetting);

            LoadSetting();
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~UTLight_3AM()
        {
            // Finalizer path; it runs the same cleanup as an explicit Dispose call.
            this.Dispose();
        }

        /// <summary>
        /// dispose all the resource
        /// </summary>
        public override void Dispose()
        {
            m_WaitHandle.Dispose();

            //close serial port before dispose
            if (null != m_SerialPort)
            {
                // The port is closed first and only then disposed, so an open connection is shut
                // down before its resources are released.
                m_SerialPort.Close();
                m_SerialPort.Dispose();
            }

            base.Dispose();
        }

        #endregion

        #region Public Method

        /// <summary>
        /// Initial light device, create serial port and related configuration 
        /// </summary>
        public override bool Initiate()
        {
            bool bResult = false;

            // Recreates the wrapper if it has been cleared; a wrapper created here is then
            // configured exactly like the original one.
            if (null == m_SerialPort)
            {
                m_SerialPort = new UTRS232();
            }

            if (null != m_SerialPort)
            {
                //configure port info
                m_SerialPort.PortName = m_PortName;
                m_SerialPort.BaudRate = m_BaudRate;
                m_SerialPort.Parity = (Parity)m_Parity;
                m_SerialPort.DataBits = m_DataBits;
                m_SerialPort.StopBits = (StopBits)m_StopBits;

                //configure timeout
                m_SerialPort.ReadTimeOut = m_ReadTimeout;

                //set response handler
                m_SerialPort.OnResponse = new UTRS232.DelegateOnNotify(HandleOnResponse);
                // A timeout is only logged. It does not set m_bSendEnd, so a SetLight waiting for
                // a reply that never comes still blocks for the full read timeout.
                m_SerialPort.OnTimeOut = new UTRS232.DelegateOnNotify(HandleOnTimeOut);

                // The base class decides the result; on failure, a warning is logged and the
                // message callback is raised if one is set.
                bResult = base.Initiate();

                if (!bResult)
                {
                    UtLogHandler.Instance().HandleWarning(new UtException("Reader initial fail"), null);

                    if (null != m_OnShowMessage)
                        m_OnShowMessage("Reader initial fail");
                }
            }

            return bResult;
        }

        /// <summary>
        /// get specific light parameter by name.
        /// </summary>
        /// <param name="aParameter">parameter name</param>
        /// <param name="aValue">parameter value</param>
        /// <returns>true: success; false: fail</returns>
        public override bool GetParameter(String aParameter, ref Object aValue)
        {
            // Names are compared with ==, so an exact, case-sensitive match is needed. Parity and
            // stop bits come back as boxed Int32 values, not as enums.
            if (aParameter == ELEMENT_SPECIFICATT_COMPORT)
            {
                aValue = m_PortName;
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_BAUDRATE)
            {
                aValue = m_BaudRate;
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_PARITY)
            {
                aValue = m_Parity;
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_DATABITS)
            {
                aValue = m_DataBits;
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_STOPBITS)
            {
                aValue = m_StopBits;
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_READTIMEOUT)
            {
                aValue = m_ReadTimeout;
                return true;
            }
            else
            {
                // Names this class does not own go to the base class, which decides the result for
                // them.
                return base.GetParameter(aParameter, ref aValue);
            }
        }

        /// <summary>
        /// load LightControl setting from configuration xml
        /// </summary>
        public void LoadSetting()
        {
            XmlElement pXMLEle;
            XElement pXElement;

            // m_Element may be either an XmlElement or an XElement. Its SpecificAtt child, where
            // SaveSetting writes, is routed to its own overload, and anything else leaves the
            // fields unchanged.
            if (null != m_Element)
            {
                pXMLEle = m_Element as XmlElement;
                if (null != pXMLEle)
                {
                    // SelectSingleNode returns null when SpecificAtt is missing; the overload then
                    // returns false and the fields keep their current values.
                    LoadSpecificAttribute(pXMLEle.SelectSingleNode("SpecificAtt") as XmlElement);
                }
                else
                {
                    pXElement = m_Element as XElement;
                    if (null != pXElement)
                    {
                        LoadSpecificAttribute(pXElement.Element("SpecificAtt"));
                    }
                }
            }

            //update setting GUI
            if (null != m_SettingForm)
            {
                m_SettingForm.RefleshParameter();
            }
        }

        /// <summary>
        /// save LightControl setting to configuration xml
        /// </summary>
        public void SaveSetting()
        {
            XmlElement pXMLEle;

            //get parameters from GUI
            if (null != m_SettingForm)
            {
                // Pulls the values edited in the form into the fields first, so the attributes
                // written below match what the user applied.
                m_SettingForm.CollectionParameter();
            }

            //update configration file
            if (null != m_Element)
            {
                // Only an XmlElement configuration is written back; when m_Element is an XElement
                // or null, the XML is left unchanged.
                pXMLEle = m_Element as XmlElement;
                if (null != pXMLEle)
                {
                    // If SpecificAtt is missing, this yields null and UpdateSpecificAttribute
                    // returns false without writing anything.
                    pXMLEle = pXMLEle.SelectSingleNode("SpecificAtt") as XmlElement;
                    UpdateSpecificAttribute(pXMLEle);
                }
            }
        }

        /// <summary>
        /// set specific light parameter by name.
        /// </summary>
        /// <param name="aParameter">parameter name</param>
        /// <param name="aValue">parameter value</param>
        /// <returns>true: success; false: fail</returns>
        public override bool SetParameter(String aParameter, Object aValue)
        {
            if (aParameter == ELEMENT_SPECIFICATT_COMPORT)
            {
                // Only the field changes. The open port keeps its old setting until Initiate runs
                // again, whereas the PortName property updates the port at once.
                m_PortName = Convert.ToString(aValue);
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_BAUDRATE)
            {
                m_BaudRate = Convert.ToInt32(aValue);
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_PARITY)
            {
                m_Parity = Convert.ToInt32(aValue);
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_DATABITS)
            {
                m_DataBits = Convert.ToInt32(aValue);
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_STOPBITS)
            {
                m_StopBits = Convert.ToInt32(aValue);
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_READTIMEOUT)
            {
                m_ReadTimeout = Convert.ToInt32(aValue);
                return true;
            }
            else
            {
                return base.SetParameter(aParameter, aValue);
            }
        }

        /// <summary>
        /// Get a custom Setting form
        /// </summary>
        public override iSetupForm GetSetupForm()
        {
            // Recreates the form on demand; a form made here gets no OnApplySetting hook, unlike
            // the one made in the constructor.
            if (null == m_SettingForm)
                m_SettingForm = new LightSettingForm(this);

            return m_SettingForm;
        }

        /// <summary>
        /// Connect with LightControl device.
        /// </summary>
        /// <returns>
        /// true: success
        /// false: fail
        /// </returns>
        public override bool Connect()
        {
            bool bResult = false;

            if (null != m_SerialPort)
            {
                // A port that is already open counts as connected and is not cleared again.
                if (m_SerialPort.IsOpen == true)
                {
                    bResult = true;
                }
                else
                {
                    try
                    {
                        m_SerialPort.Open();
                        // Clears the wrapper right after opening, and the result is whatever
                        // IsOpen reports afterwards.
                        Clear();
                        bResult = m_SerialPort.IsOpen;
                    }
                    catch (System.Exception exc)
                    {
                        // Failures while opening are logged as warnings rather than rethrown, so
                        // callers see only a false return.
                        UtLogHandler.Instance().HandleWarning(new UtException(exc.GetBaseException().ToString()), null);
                    }
                }
            }

            return bResult;
        }

        /// <summary>
        /// DisConnect with lightcontrol device.
        /// </summary>
        public override void DisConnect()
        {
            // Closes only an open port; calling this on a closed port does nothing.
            if (m_SerialPort.IsOpen)
            {
                m_SerialPort.Close();
            }
        }

        /// <summary>
        /// Reset LightControl device.
        /// </summary>
        public override void Clear()
        {
            if (null != m_SerialPort)
            {
                m_SerialPort.Clear();
            }
        }

        /// <summary>
        /// Turn on or turn off power
        /// </summary>
        public override void PowerOn(bool bOn)
        {
        }

        /// <summary>
        /// Set specific light's value on specific channel
        /// </summary>
        /// <param name="iID">Light module ID</param>
        /// <param name="iChannel">Light source index</param>
        /// <param name="iValue">Light brightness value</param>
        public override void SetLight(int iID, int iChannel, int iValue)
        {
            // If the port is missing or closed, the call returns at once and sends nothing.
            if (null != m_SerialPort && m_SerialPort.IsOpen)
            {
                // The lock serialises frame building and the write across threads. The wait for a
                // reply happens after the lock is released.
                lock (m_SerialPort)
                {
                    #region Check Vision Value
                    // Brightness is clamped to the one-byte range, so the value always fits in two
                    // hex digits below; for example, 300 is sent as 255 and -5 as 0.
                    if (iValue > 255)
                        iValue = 255;
                    if (iValue < 0)
                        iValue = 0;
                    #endregion

                    #region  Prepare Send Buff
                    byte[] baSendBuff = new byte[17];

                    // Each nibble is encoded as an ASCII hex digit: adding 0x30 maps 0 to 9 to '0'
                    // to '9', and adding 7 more for values above 9 maps 10 to 15 to 'A' to 'F'.
                    byte bASCComplement = 0x30;
                    byte bHexComplement = 7;

                    // Frame layout: ':' start, twelve hex digits encoding six bytes, two LRC
                    // digits, then CR LF, which is 17 bytes in all.
                    baSendBuff[0] = Encoding.ASCII.GetBytes(":")[0];
                    baSendBuff[1] = (byte)(bASCComplement + 0x00);

                    baSendBuff[2] = (byte)(bASCComplement + 0x01);
                    baSendBuff[3] = (byte)(bASCComplement + 0x00);

                    baSendBuff[4] = (byte)(bASCComplement + 0x06);
                    baSendBuff[5] = (byte)(bASCComplement + 0x00);
                    baSendBuff[6] = (byte)(bASCComplement + 0x00);
                    baSendBuff[7] = (byte)(bASCComplement + 0x00);

                    // The channel index is sent one-based as a single character; channel 0 becomes
                    // '1'. This line applies no A to F correction.
                    baSendBuff[8] = (byte)(bASCComplement + (iChannel + 1));
                    baSendBuff[9] = (byte)(bASCComplement + 0x00);
                    baSendBuff[10] = (byte)(bASCComplement + 0x00);

                    // Example: a value of 200 gives a high nibble of 12, which becomes 19 and then
                    // 'C', and a low nibble of 8, which becomes '8', so the value is sent as "C8".
                    int iValueH4 = iValue / 16;
                    if (iValueH4 > 9)
                        iValueH4 += bHexComplement;
                    baSendBuff[11] = (byte)(bASCComplement + iValueH4);

                    int iValueL4 = iValue % 16;
                    if (iValueL4 > 9)
                        iValueL4 += bHexComplement;
                    baSendBuff[12] = (byte)(bASCComplement + iValueL4);

                    // The encoded bytes sum to 7 + (channel + 1) + value, and the LRC is 256 minus
                    // that sum. Example: channel 0 with value 100 gives 108, so the LRC is 148 and
                    // is sent as "94". Channel 0 with value 255 gives -7, which wraps to 249 and
                    // is sent as "F9".
                    int iLRC = 255 - (7 + (iChannel + 1) + iValue) + 1;
                    if (iLRC < 0)
                        iLRC = 255 + iLRC + 1;
                    int LRCH4 = iLRC / 16;
                    if (LRCH4 > 9)
                        LRCH4 += bHexComplement;
                    baSendBuff[13] = (byte)(bASCComplement + LRCH4);

                    int LRCL4 = iLRC % 16;
                    if (LRCL4 > 9)
                        LRCL4 += bHexComplement;
                    baSendBuff[14] = (byte)(bASCComplement + LRCL4);


                    // CR LF terminates the frame.
                    baSendBuff[15] = 0x0D;
                    baSendBuff[16] = 0x0A;
                    #endregion

                    // The flag is cleared before the write, so only a response that arrives after
                    // this frame can set it again.
                    m_bSendEnd = false;
                    m_SerialPort.Write(baSendBuff);
                }

                #region CallBack To Close All Progress
                // Blocks the caller until HandleOnResponse sets the flag or m_ReadTimeout
                // milliseconds pass. Both outcomes return the same way, so the caller cannot tell
                // a reply from a timeout.
                SpinWait.SpinUntil(() => m_bSendEnd, m_ReadTimeout);
                #endregion
            }
        }

        /// <summary>
        /// set specific light's value on specific channel at PLC
        /// </summary>
        /// <param name="iIndex">EEPROM index, just 0</param>
        /// <param name="iID">Light module ID</param>
        /// <param name="iChannel">Light source index</param>
        /// <param name="iValue">Light brightness value</param>
        public override void SetLut(int iIndex, int iID, int iChannel, int iValue)
        {
        }

        /// <summary>
        /// get specific light's value on specific channel at PLC
        /// </summary>
        /// <param name="iIndex">EEPROM index, just 0</param>
        public override void GetLut(int iIndex)
        {
        }

        #endregion

        #region Protected Method

        protected override bool LoadSpecificAttribute(XmlElement pXmlElement)
        {
            bool bResult = false;
            if (null != pXmlElement)
            {
                try
                {
                    // Fields are assigned in order, so if a later attribute fails to convert, the
                    // earlier fields keep their new values while the later ones keep their old
                    // ones.
                    m_PortName = pXmlElement.GetAttribute(ELEMENT_SPECIFICATT_COMPORT);
                    m_BaudRate = Convert.ToInt32(pXmlElement.GetAttribute(ELEMENT_SPECIFICATT_BAUDRATE));
                    m_Parity = Convert.ToInt32(pXmlElement.GetAttribute(ELEMENT_SPECIFICATT_PARITY));
                    m_DataBits = Convert.ToInt32(pXmlElement.GetAttribute(ELEMENT_SPECIFICATT_DATABITS));
                    m_StopBits = Convert.ToInt32(pXmlElement.GetAttribute(ELEMENT_SPECIFICATT_STOPBITS));
                    m_ReadTimeout = Convert.ToInt32(pXmlElement.GetAttribute(ELEMENT_SPECIFICATT_READTIMEOUT));

                    // Reached only when all six attributes have converted; any exception is logged
                    // as an error and produces false.
                    bResult = true;
                }
                catch (System.Exception exc)
                {
                    UtLogHandler.Instance().HandleLog(LOG_TYPE.ERROR, new UtException(exc.GetBaseException().ToString()), null);
                }
            }

            return bResult;
        }

        /// <summary>
        /// Writes every field as a string attribute and returns false only when no element is
        /// given.
        /// </summary>
        protected override bool UpdateSpecificAttribute(XmlElement pXmlElement)
        {
            bool bResult = false;
            if (null != pXmlElement)
            {
                pXmlElement.SetAttribute(ELEMENT_SPECIFICATT_COMPORT, m_PortName);
                pXmlElement.SetAttribute(ELEMENT_SPECIFICATT_BAUDRATE, m_BaudRate.ToString());
                pXmlElement.SetAttribute(ELEMENT_SPECIFICATT_PARITY, m_Parity.ToString());
                pXmlElement.SetAttribute(ELEMENT_SPECIFICATT_DATABITS, m_DataBits.ToString());
                pXmlElement.SetAttribute(ELEMENT_SPECIFICATT_STOPBITS, m_StopBits.ToString());
                pXmlElement.SetAttribute(ELEMENT_SPECIFICATT_READTIMEOUT, m_ReadTimeout.ToString());

                bResult = true;
            }

            return bResult;
        }


        /// <summary>
        /// Loading configuration data form a specific XElement
        /// </summary>
        /// <param name="pXElement">XML element</param>
        protected override bool LoadSpecificAttribute(XElement pXElement)
        {
            bool bResult = false;
            if (null != pXElement)
            {
                try
                {
                    // A missing attribute makes Attribute return null, so reading Value throws;
                    // the catch logs the error and, as in the XmlElement overload, leaves the
                    // earlier fields updated.
                    m_PortName = pXElement.Attribute(ELEMENT_SPECIFICATT_COMPORT).Value;
                    m_BaudRate = Convert.ToInt32(pXElement.Attribute(ELEMENT_SPECIFICATT_BAUDRATE).Value);
                    m_Parity = Convert.ToInt32(pXElement.Attribute(ELEMENT_SPECIFICATT_PARITY).Value);
                    m_DataBits = Convert.ToInt32(pXElement.Attribute(ELEMENT_SPECIFICATT_DATABITS).Value);
                    m_StopBits = Convert.ToInt32(pXElement.Attribute(ELEMENT_SPECIFICATT_STOPBITS).Value);
                    m_ReadTimeout = Convert.ToInt32(pXElement.Attribute(ELEMENT_SPECIFICATT_READTIMEOUT).Value);


                    bResult = true;
                }
                catch (System.Exception exc)
                {
                    UtLogHandler.Instance().HandleLog(LOG_TYPE.ERROR, new UtException(exc.GetBaseException().ToString()), null);
                }
            }

            return bResult;
        }

        protected override bool UpdateSpecificAttribute(XElement pXElement)
        {
            bool bResult = false;
            if (null != pXElement)
            {
                // SetAttributeValue converts the integer fields to their string form, creating or
                // replacing each attribute.
                pXElement.SetAttributeValue(ELEMENT_SPECIFICATT_COMPORT, m_PortName);
                pXElement.SetAttributeValue(ELEMENT_SPECIFICATT_BAUDRATE, m_BaudRate);
                pXElement.SetAttributeValue(ELEMENT_SPECIFICATT_PARITY, m_Parity);
                pXElement.SetAttributeValue(ELEMENT_SPECIFICATT_DATABITS, m_DataBits);
                pXElement.SetAttributeValue(ELEMENT_SPECIFICATT_STOPBITS, m_StopBits);
                pXElement.SetAttributeValue(ELEMENT_SPECIFICATT_READTIMEOUT, m_ReadTimeout);

                bResult = true;
            }

            return bResult;
        }

        private void HandleOnResponse(String aMessage)
        {
            // Any response releases the wait in SetLight; the reply is not checked against the
            // frame that was sent.
            m_bSendEnd = true;

            // The reply is then passed unchanged to the registered listener, if there is one.
            if (null != m_OnResponse)
                m_OnResponse(aMessage);
        }

        private void HandleOnTimeOut(String aMessage)
        {
            // Only a message is logged. The pending flag stays cleared, so SetLight waits until
            // its own timeout expires.
            UtLogHandler.Instance().HandleMessage("time out", null);
        }

        #endregion
    }
}
