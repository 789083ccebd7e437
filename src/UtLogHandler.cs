using System;

namespace DRAVALIN.Diagnostics
{
    /// <summary>
    /// Types of the lines that <c>UtLogHandler</c> writes.
    /// </summary>
    public enum LOG_TYPE
    {
        ERROR,
        WARNING,
        MESSAGE
    }

    /// <summary>
    /// An exception that carries a message to the log.
    /// </summary>
    public class UtException : Exception
    {
        public UtException(String aMessage)
            : base(aMessage)
        {
        }
    }

    /// <summary>
    /// Writes each log entry as one line (time, type, message) to the standard error stream.
    /// </summary>
    public class UtLogHandler
    {
        private static readonly UtLogHandler m_Instance = new UtLogHandler();

        /// <summary>
        /// get the one log handler
        /// </summary>
        public static UtLogHandler Instance()
        {
            return m_Instance;
        }

        /// <summary>
        /// log an exception with the given type
        /// </summary>
        /// <param name="aType">log type</param>
        /// <param name="aException">what to log</param>
        /// <param name="aSender">who logs it</param>
        public void HandleLog(LOG_TYPE aType, UtException aException, Object aSender)
        {
            WriteLine(aType, aException.Message);
        }

        /// <summary>
        /// log an exception as a warning
        /// </summary>
        public void HandleWarning(UtException aException, Object aSender)
        {
            WriteLine(LOG_TYPE.WARNING, aException.Message);
        }

        /// <summary>
        /// log a message
        /// </summary>
        public void HandleMessage(String aMessage, Object aSender)
        {
            WriteLine(LOG_TYPE.MESSAGE, aMessage);
        }

        private void WriteLine(LOG_TYPE aType, String aMessage)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, aType, aMessage);
        }
    }
}
