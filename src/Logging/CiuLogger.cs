/*
 * Logs to the console: each level method passes its level name to one shared formatter, which
 * writes the local time to the millisecond, the level, the message and, when given, the exception.
 */
using System;

namespace DRAVEVIA.CIU.Logging
{
    /// <summary>
    /// Writes one line per call to the console: time, level, message and the exception, if any.
    /// </summary>
    public class CiuLogger
    {
        public void Debug(string message, Exception exception = null)
        {
            Write("DEBUG", message, exception);
        }

        public void Info(string message, Exception exception = null)
        {
            Write("INFO", message, exception);
        }

        public void Warn(string message, Exception exception = null)
        {
            Write("WARN", message, exception);
        }

        public void Error(string message, Exception exception = null)
        {
            Write("ERROR", message, exception);
        }

        private static void Write(string level, string message, Exception exception)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}";
            if (exception != null)
            {
                // Only the exception's type name and message are written; its stack trace and
                // inner exceptions are not.
                line += " " + exception.GetType().Name + ": " + exception.Message;
            }

            Console.WriteLine(line);
        }
    }
}
