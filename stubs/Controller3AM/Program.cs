// Stand-in for the 3AM light controller (a device, not rebuilt): it opens the far end of the
// virtual line, checks each Modbus-ASCII frame, sets the channel that a right one names, answers
// it with its echo, and gives no answer to a wrong one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;

namespace DRAVALIN.Stubs
{
    public class Controller3AM
    {
        private static Dictionary<int, int> m_Channels = new Dictionary<int, int>();

        /// <summary>
        /// serve frames on the port named by the argument, 38400 8N1
        /// </summary>
        public static void Main(String[] aArgs)
        {
            SerialPort pPort = new SerialPort(aArgs[0], 38400, Parity.None, 8, StopBits.One);
            pPort.NewLine = "\n";
            pPort.Open();

            while (true)
            {
                String sFrame = pPort.ReadLine() + "\n";
                byte[] baPairs = new byte[7];
                if (ReadFrame(sFrame, baPairs))
                {
                    int iChannel = baPairs[2] * 256 + baPairs[3] - 1;
                    m_Channels[iChannel] = baPairs[4] * 256 + baPairs[5];
                    Console.WriteLine("channel {0} = {1}", iChannel, m_Channels[iChannel]);
                    pPort.Write(sFrame);
                }
                else
                {
                    Console.WriteLine("rejected frame: {0}", sFrame.TrimEnd());
                }
            }
        }

        /// <summary>
        /// check a function 06 frame of address 01 and read its pairs
        /// </summary>
        /// <returns>true: a right frame; false: a wrong one</returns>
        private static bool ReadFrame(String aFrame, byte[] baPairs)
        {
            int iSum = 0;
            bool bResult = 2 * baPairs.Length + 3 == aFrame.Length && aFrame.StartsWith(":") && aFrame.EndsWith("\r\n");

            for (int i = 0; bResult && i < baPairs.Length; i++)
            {
                bResult = Byte.TryParse(aFrame.Substring(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier, null, out baPairs[i]);
                iSum += baPairs[i];
            }

            return bResult && 0 == iSum % 256 && 0x01 == baPairs[0] && 0x06 == baPairs[1];
        }
    }
}
