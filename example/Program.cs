using System;
using System.Xml;

using DRAVALIN.Device;

namespace DRAVALIN.Example
{
    /// <summary>
    /// The host's part: creates UTLight_3AM from example/Light.xml and sets each channel and value
    /// pair of the command line; with --setup, shows the settings form and saves what it applies.
    /// </summary>
    public class Program
    {
        private const String CONFIG_FILE = "example/Light.xml";

        [STAThread]
        public static void Main(String[] aArgs)
        {
            XmlDocument pConfig = new XmlDocument();
            pConfig.Load(CONFIG_FILE);

            UTLight_3AM pLight = new UTLight_3AM();
            pLight.Element = pConfig.SelectSingleNode("//Device");
            pLight.LoadSetting();
            pLight.OnResponse = aMessage => Console.WriteLine("reply: " + aMessage);
            pLight.OnShowMessage = aMessage => Console.WriteLine(aMessage);

            if (0 < aArgs.Length && "--setup" == aArgs[0])
            {
                pLight.GetSetupForm().ShowDialog();
                pConfig.Save(CONFIG_FILE);
            }
            else
            {
                pLight.Initiate();
                for (int i = 0; i + 1 < aArgs.Length; i += 2)
                {
                    pLight.SetLight(1, Convert.ToInt32(aArgs[i]), Convert.ToInt32(aArgs[i + 1]));
                }

                pLight.DisConnect();
            }

            pLight.Dispose();
        }
    }
}
