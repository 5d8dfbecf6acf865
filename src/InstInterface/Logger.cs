/*
 * Appends timestamped lines to one log file in the temp folder. Every public Write overload ends
 * in the private three-argument Write, which formats the line and appends it under a static lock,
 * so threads in this process never write to the file at the same time. An I/O error from the
 * append reaches the caller.
 */
using System;
using System.IO;

namespace InstInterface
{
    /// <summary>
    /// Appends one line per message to SupportLib.log in the temp folder.
    /// </summary>
    public static class Logger
    {
        public enum MessageStatus
        {
            Info,
            Warning,
            Error
        }

        private static readonly object m_Lock = new object();

        /// <summary>
        /// The path is computed once per process; the trace test in UserOperationsTests reads this
        /// same file.
        /// </summary>
        private static readonly string m_LogFile = Path.Combine(Path.GetTempPath(), "SupportLib.log");

        public static void Write(string text)
        {
            Write(text, MessageStatus.Info);
        }

        public static void Write(string text, Exception exception)
        {
            Write(text, MessageStatus.Error, exception);
        }

        public static void Write(string text, MessageStatus status)
        {
            Write(text, status, null);
        }

        public static void WriteE(string text)
        {
            Write(text, MessageStatus.Error);
        }

        public static void WriteW(string text)
        {
            Write(text, MessageStatus.Warning);
        }

        private static void Write(string text, MessageStatus status, Exception exception)
        {
            // For example, Write("x") gives "<time> [Info] x", and an exception adds a space and
            // its ToString after the text.
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, status, text, exception == null ? string.Empty : " " + exception);
            lock (m_Lock)
            {
                File.AppendAllText(m_LogFile, line + Environment.NewLine);
            }
        }
    }
}
