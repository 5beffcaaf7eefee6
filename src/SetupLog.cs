using System;
using System.IO;

namespace Installer.InstallTools
{
    /// <summary>
    /// The installer's log, Setup.log in the temp folder
    /// </summary>
    public static class SetupLog
    {
        /// <summary>
        /// Appends the message as one line, led by the local date and time, creating the log on first use
        /// </summary>
        /// <param name="message">the text to log</param>
        public static void Write(string message)
        {
            var logPath = Path.Combine(Path.GetTempPath(), "Setup.log");
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, message, Environment.NewLine);

            File.AppendAllText(logPath, line);
        }
    }
}
