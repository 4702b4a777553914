/*
 * Appends one timestamped line with the message type, source and message to Logs/ErrorLog.txt
 * under the application's startup folder. The folder is created on every call, and an existing log
 * file is appended to rather than replaced.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SerialPortReceiver.Utility
{
    public static class Log
    {
        public enum LogMessageType
        {
            Error
        }

        public static bool LoggingActive = true;

        public static void SaveLog(string message, string source, LogMessageType type)
        {
            // Any failure, such as a locked file or a denied folder, is swallowed so that logging
            // never throws into the caller.
            try
            {
                string strLogFolder = Path.Combine(Application.StartupPath, "Logs");
                Directory.CreateDirectory(strLogFolder);
                using (StreamWriter w = File.AppendText(Path.Combine(strLogFolder, "ErrorLog.txt")))
                    w.WriteLine(DateTime.Now.ToString("dd/MMM/yyyy h:mm:ss tt") + "   -   " + type + "   -   " + source + "   -   " + message);
            }
            catch (Exception)
            {
            }
        }
    }
}
