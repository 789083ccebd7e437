using System;
using System.Xml;
using System.Xml.Linq;
using System.IO.Ports;

using DRAVALIN.CommonUtility;

namespace DRAVALIN.Device
{
    /// <summary>
    /// A device on a serial port: its settings, kept as fields and as XML attributes, and its
    /// connection.
    /// </summary>
    public abstract class UTBaseDevice : IDisposable
    {
        public const String ELEMENT_SPECIFICATT_COMPORT = "ComPort";
        public const String ELEMENT_SPECIFICATT_BAUDRATE = "BaudRate";
        public const String ELEMENT_SPECIFICATT_PARITY = "Parity";
        public const String ELEMENT_SPECIFICATT_DATABITS = "DataBits";
        public const String ELEMENT_SPECIFICATT_STOPBITS = "StopBits";
        public const String ELEMENT_SPECIFICATT_READTIMEOUT = "ReadTimeOut";

        protected String m_PortName;
        protected Int32 m_BaudRate;
        protected Int32 m_Parity;
        protected Int32 m_DataBits;
        protected Int32 m_StopBits;
        protected Int32 m_ReadTimeout;

        /// <summary>
        /// the device's configuration element: an XmlElement or an XElement
        /// </summary>
        protected Object m_Element;

        protected Action<String> m_OnShowMessage;

        protected Action<String> m_OnResponse;

        #region Properties

        public abstract String PortName { get; set; }

        public abstract Int32 BaudRate { get; set; }

        public abstract Parity Parity { get; set; }

        public abstract Int32 DataBits { get; set; }

        public abstract StopBits StopBits { get; set; }

        public abstract Int32 ReadTimeOut { get; set; }

        public abstract bool IsOpen { get; }

        /// <summary>
        /// set the device's configuration element, an XmlElement or an XElement
        /// </summary>
        public Object Element
        {
            set
            {
                m_Element = value;
            }
        }

        /// <summary>
        /// set what shows a message to the user
        /// </summary>
        public Action<String> OnShowMessage
        {
            set
            {
                m_OnShowMessage = value;
            }
        }

        /// <summary>
        /// set what receives each reply of the device
        /// </summary>
        public Action<String> OnResponse
        {
            set
            {
                m_OnResponse = value;
            }
        }

        #endregion

        #region Public Method

        /// <summary>
        /// Initial device: connect with it.
        /// </summary>
        public virtual bool Initiate()
        {
            return Connect();
        }

        /// <summary>
        /// get a parameter by name; no name is known here.
        /// </summary>
        public virtual bool GetParameter(String aParameter, ref Object aValue)
        {
            return false;
        }

        /// <summary>
        /// set a parameter by name; no name is known here.
        /// </summary>
        public virtual bool SetParameter(String aParameter, Object aValue)
        {
            return false;
        }

        /// <summary>
        /// dispose the device; the finalizer does not dispose again.
        /// </summary>
        public virtual void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        public abstract iSetupForm GetSetupForm();

        public abstract bool Connect();

        public abstract void DisConnect();

        public abstract void Clear();

        #endregion

        #region Protected Method

        protected abstract bool LoadSpecificAttribute(XmlElement pXmlElement);

        protected abstract bool UpdateSpecificAttribute(XmlElement pXmlElement);

        protected abstract bool LoadSpecificAttribute(XElement pXElement);

        protected abstract bool UpdateSpecificAttribute(XElement pXElement);

        #endregion
    }
}
