using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace DRAVALIN.Connect
{
    /// <summary>
    /// An RS-232 port that hands each reply line (ended by CR LF) to <c>OnResponse</c>, and raises
    /// <c>OnTimeOut</c> when no reply has come <c>ReadTimeOut</c> ms after a write. Replies are read
    /// on a background thread of its own, as Mono never raises DataReceived.
    /// </summary>
    public class UTRS232 : SerialPort
    {
        public delegate void DelegateOnNotify(String aMessage);

        public DelegateOnNotify OnResponse;

        public DelegateOnNotify OnTimeOut;

        /// <summary>
        /// how long the reading thread waits for a byte before it looks at the time out again
        /// </summary>
        private const Int32 POLL_INTERVAL = 10;

        private Int32 m_ReadTimeOut;

        private volatile bool m_bWaitReply;

        private Int32 m_iWriteTick;

        private StringBuilder m_Reply;

        private Thread m_ReadThread;

        /// <summary>
        /// default constructor
        /// </summary>
        public UTRS232()
        {
            m_ReadTimeOut = 1000;
            m_Reply = new StringBuilder();
            ReadTimeout = POLL_INTERVAL;
        }

        /// <summary>
        /// get and set how long a reply may take after a write (mini second).
        /// </summary>
        public Int32 ReadTimeOut
        {
            get
            {
                return m_ReadTimeOut;
            }

            set
            {
                m_ReadTimeOut = value;
            }
        }

        /// <summary>
        /// open the port and start reading replies
        /// </summary>
        public new void Open()
        {
            // The thread of an earlier opening ends once the port is closed; it is waited for so
            // that only one thread reads.
            if (null != m_ReadThread)
            {
                m_ReadThread.Join();
            }

            base.Open();

            m_ReadThread = new Thread(ReadReply);
            m_ReadThread.IsBackground = true;
            m_ReadThread.Start();
        }

        /// <summary>
        /// discard both buffers and any part of a reply
        /// </summary>
        public void Clear()
        {
            lock (m_Reply)
            {
                DiscardInBuffer();
                DiscardOutBuffer();
                m_Reply.Length = 0;
            }
        }

        /// <summary>
        /// write a frame; a reply is waited for from now on.
        /// </summary>
        public void Write(byte[] aBuffer)
        {
            m_iWriteTick = Environment.TickCount;
            m_bWaitReply = true;
            Write(aBuffer, 0, aBuffer.Length);
        }

        private void ReadReply()
        {
            while (IsOpen)
            {
                String sLine = null;
                try
                {
                    int iByte = ReadByte();
                    lock (m_Reply)
                    {
                        if ('\n' == iByte)
                        {
                            sLine = m_Reply.ToString().TrimEnd('\r');
                            m_Reply.Length = 0;
                        }
                        else if (0 <= iByte)
                        {
                            m_Reply.Append((char)iByte);
                        }
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (Exception)
                {
                    // the port was closed under the read
                    break;
                }

                if (null != sLine)
                {
                    m_bWaitReply = false;
                    if (null != OnResponse)
                        OnResponse(sLine);
                }
                else if (m_bWaitReply && m_ReadTimeOut <= Environment.TickCount - m_iWriteTick)
                {
                    m_bWaitReply = false;
                    if (null != OnTimeOut)
                        OnTimeOut("time out");
                }
            }
        }
    }
}
