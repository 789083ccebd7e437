/*
 * Tests UTLight_3AM with xUnit, each test with a new device and with standard error sent to a
 * StringWriter. That lets the lines UtLogHandler writes there be searched. One test drives the
 * device over a pair of ports and plays the controller itself on the far end. The others check a
 * failed connection, parameters by name, loading from an XmlElement and an XElement, absent
 * attributes, and the settings form writing back to the XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

using Xunit;

namespace DRAVALIN.Device.Tests
{
    /// <summary>
    /// Tests of UTLight_3AM; the test on the line runs inside stubs/null_modem.sh.
    /// </summary>
    public class UTLight_3AMTests : IDisposable
    {
        private const String HOST_END = "/tmp/ttyUTLight0";
        private const String FAR_END = "/tmp/ttyUTLight1";
        /// <summary>
        /// Parity 2 and StopBits 2 are Even and Two, the values AssertSetting expects.
        /// </summary>
        private const String SETTING = "<Device><SpecificAtt ComPort=\"/tmp/ttyUTLight0\" BaudRate=\"19200\" Parity=\"2\" DataBits=\"7\" StopBits=\"2\" ReadTimeOut=\"300\" /></Device>";

        private StringWriter m_Log;

        private UTLight_3AM m_Light;

        public UTLight_3AMTests()
        {
            m_Log = new StringWriter();
            // Synchronized because log lines such as the time-out message come from the port's
            // reading thread while the test reads the log.
            Console.SetError(TextWriter.Synchronized(m_Log));
            m_Light = new UTLight_3AM();
        }

        public void Dispose()
        {
            m_Light.Dispose();
        }

        [Fact]
        public async Task SetLight_WritesFramesAndWaitsForTheReply()
        {
            List<String> pReplies = new List<String>();
            m_Light.SetParameter(UTBaseDevice.ELEMENT_SPECIFICATT_COMPORT, HOST_END);
            m_Light.SetParameter(UTBaseDevice.ELEMENT_SPECIFICATT_READTIMEOUT, 300);
            m_Light.OnResponse = aMessage => pReplies.Add(aMessage);

            using (SerialPort pFarEnd = new SerialPort(FAR_END, 38400))
            {
                // Bounds each read, so a frame that never comes fails the test instead of hanging
                // it.
                pFarEnd.ReadTimeout = 2000;
                pFarEnd.Open();
                Assert.True(m_Light.Initiate());
                Assert.True(m_Light.IsOpen);

                // Plays the controller: it takes one 17-byte frame, then answers after 100 ms,
                // within the 300 ms time-out.
                Task<String> pController = Task.Run(() =>
                {
                    String sFrame = ReadFrame(pFarEnd);
                    Thread.Sleep(100);
                    pFarEnd.Write("reply\r\n");
                    return sFrame;
                });
                m_Light.SetLight(1, 0, 200);
                // Checked as soon as SetLight returns, so the test expects SetLight to wait for
                // the reply.
                Assert.Equal(new String[] { "reply" }, pReplies);
                // The frame holds address 01, function 06, register 0001 for channel 0, and value
                // 00C8 = 200. The checksum is 0x30: 01+06+00+01+00+C8 = 0xD0, and 0x100 - 0xD0 =
                // 0x30.
                Assert.Equal(":0106000100C830\r\n", await pController);

                m_Light.SetLight(1, 3, 300);
                // The requested 300 is sent as 00FF, 255, and the checksum is 0x100 - 0x0A = 0xF6.
                // Nothing answers, so after 300 ms the time-out is logged as a MESSAGE line, which
                // is polled for because it comes from another thread.
                Assert.Equal(":0106000400FFF6\r\n", ReadFrame(pFarEnd));
                Assert.True(SpinWait.SpinUntil(() => m_Log.ToString().Contains("MESSAGE time out"), 2000));

                m_Light.DisConnect();
                Assert.False(m_Light.IsOpen);
            }
        }

        [Fact]
        public void Initiate_OnMissingPort_WarnsAndShowsMessage()
        {
            String sShown = null;
            m_Light.SetParameter(UTBaseDevice.ELEMENT_SPECIFICATT_COMPORT, "/tmp/no-such-port");
            m_Light.OnShowMessage = aMessage => sShown = aMessage;

            Assert.False(m_Light.Initiate());
            Assert.Equal("Reader initial fail", sShown);
            Assert.Contains("WARNING Reader initial fail", m_Log.ToString());
        }

        [Fact]
        public void Parameters_ByName_UnknownNameFails()
        {
            Object pValue = null;
            foreach (String sName in new String[] { UTBaseDevice.ELEMENT_SPECIFICATT_COMPORT, UTBaseDevice.ELEMENT_SPECIFICATT_BAUDRATE, UTBaseDevice.ELEMENT_SPECIFICATT_PARITY, UTBaseDevice.ELEMENT_SPECIFICATT_DATABITS, UTBaseDevice.ELEMENT_SPECIFICATT_STOPBITS, UTBaseDevice.ELEMENT_SPECIFICATT_READTIMEOUT })
            {
                // Each name is set to its length and read back. Comparing as strings holds whether
                // a value comes back as a string or a number.
                Assert.True(m_Light.SetParameter(sName, sName.Length));
                Assert.True(m_Light.GetParameter(sName, ref pValue));
                Assert.Equal(sName.Length.ToString(), pValue.ToString());
            }

            // A name outside the six fails both ways.
            Assert.False(m_Light.SetParameter("Brightness", 1));
            Assert.False(m_Light.GetParameter("Brightness", ref pValue));
        }

        [Fact]
        public void LoadSetting_ReadsSpecificAttOfXmlElementAndXElement()
        {
            XmlDocument pDocument = new XmlDocument();
            pDocument.LoadXml(SETTING);
            m_Light.Element = pDocument.DocumentElement;
            m_Light.LoadSetting();
            AssertSetting(m_Light, HOST_END, 300);

            using (UTLight_3AM pLight = new UTLight_3AM())
            {
                pLight.Element = XElement.Parse(SETTING);
                pLight.LoadSetting();
                AssertSetting(pLight, HOST_END, 300);
            }
        }

        [Fact]
        public void LoadSetting_MissingAttribute_LogsAndKeepsTheRest()
        {
            // Parity, StopBits and ReadTimeOut are absent.
            String sSetting = "<Device><SpecificAtt ComPort=\"COM7\" BaudRate=\"9600\" DataBits=\"7\" /></Device>";
            XmlDocument pDocument = new XmlDocument();
            pDocument.LoadXml(sSetting);
            m_Light.Element = pDocument.DocumentElement;
            m_Light.LoadSetting();

            using (UTLight_3AM pLight = new UTLight_3AM())
            {
                pLight.Element = XElement.Parse(sSetting);
                pLight.LoadSetting();

                foreach (UTLight_3AM pLoaded in new UTLight_3AM[] { m_Light, pLight })
                {
                    Assert.Equal("COM7", pLoaded.PortName);
                    Assert.Equal(9600, pLoaded.BaudRate);
                    // DataBits is 7 in the XML, yet 8 is expected. Loading is expected to stop at
                    // the first absent attribute, Parity, and leave DataBits at 8.
                    Assert.Equal(8, pLoaded.DataBits);
                }
            }

            // Splitting on ERROR gives one more piece than there are matches, so this counts two
            // ERROR lines, one per load.
            Assert.Equal(2, m_Log.ToString().Split(new String[] { "ERROR" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void SettingForm_ShowsLoadedValuesAndApplySavesThem()
        {
            XmlDocument pDocument = new XmlDocument();
            pDocument.LoadXml(SETTING);
            m_Light.Element = pDocument.DocumentElement;
            m_Light.LoadSetting();

            // The form is expected to show the loaded values as soon as GetSetupForm returns.
            LightSettingForm pForm = (LightSettingForm)m_Light.GetSetupForm();
            Assert.Equal(HOST_END, pForm.Controls[UTBaseDevice.ELEMENT_SPECIFICATT_COMPORT].Text);
            Assert.Equal(19200, ((NumericUpDown)pForm.Controls[UTBaseDevice.ELEMENT_SPECIFICATT_BAUDRATE]).Value);
            Assert.Equal("Even", pForm.Controls[UTBaseDevice.ELEMENT_SPECIFICATT_PARITY].Text);
            Assert.Equal("Two", pForm.Controls[UTBaseDevice.ELEMENT_SPECIFICATT_STOPBITS].Text);

            pForm.Controls[UTBaseDevice.ELEMENT_SPECIFICATT_COMPORT].Text = "COM3";
            ((NumericUpDown)pForm.Controls[UTBaseDevice.ELEMENT_SPECIFICATT_READTIMEOUT]).Value = 500;
            // Invoked through the public field instead of a click. Its handler is expected to
            // collect the fields and write them into the element.
            pForm.OnApplySetting();
            Assert.Equal("COM3", ((XmlElement)pDocument.DocumentElement.FirstChild).GetAttribute("ComPort"));

            using (UTLight_3AM pLight = new UTLight_3AM())
            {
                // A fresh device loads the saved element, showing that both changed and untouched
                // values round-trip.
                pLight.Element = pDocument.DocumentElement;
                pLight.LoadSetting();
                AssertSetting(pLight, "COM3", 500);
            }
        }

        private static void AssertSetting(UTLight_3AM aLight, String aPortName, Int32 aReadTimeOut)
        {
            Assert.Equal(aPortName, aLight.PortName);
            Assert.Equal(19200, aLight.BaudRate);
            Assert.Equal(Parity.Even, aLight.Parity);
            Assert.Equal(7, aLight.DataBits);
            Assert.Equal(StopBits.Two, aLight.StopBits);
            Assert.Equal(aReadTimeOut, aLight.ReadTimeOut);
        }

        private static String ReadFrame(SerialPort aPort)
        {
            // A frame is 17 bytes: the colon, 14 hex digits for seven bytes, then CR LF. Read may
            // return fewer bytes, hence the loop.
            byte[] baFrame = new byte[17];
            int iCount = 0;
            while (iCount < baFrame.Length)
            {
                iCount += aPort.Read(baFrame, iCount, baFrame.Length - iCount);
            }

            return Encoding.ASCII.GetString(baFrame);
        }
    }
}
