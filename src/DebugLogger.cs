/*
 * Implements IFirebaseLog by writing errors, info and warnings alike to the console. Each line is
 * prefixed with the local time as day, abbreviated month, year and 24-hour time, and the output
 * does not show which level was used.
 */
using System;

namespace Firebase.Cloud.Messaging
{
    public class DebugLogger : IFirebaseLog
    {
        private const string TimeStampFormat = "dd MMM yyyy HH:mm:ss";

        public void Error(string logText)
        {
            WriteToLog(logText);
        }

        public void Info(string logText)
        {
            WriteToLog(logText);
        }

        public void Warn(string logText)
        {
            WriteToLog(logText);
        }

        private void WriteToLog(string logText)
        {
            Console.WriteLine(DateTime.Now.ToString(TimeStampFormat) + " " + logText);
        }
    }
}
