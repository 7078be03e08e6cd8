using System;
using System.IO;

namespace LockSee
{
    // Appends errors to a log file under the user's local application data.
    internal static class Log
    {
        /// <summary>
        /// The LockSee folder that holds the log and the settings.
        /// </summary>
        public static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LockSee");

        // Called from catch blocks, so it never throws.
        public static void Write(Exception e)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, "log.txt"), DateTime.Now.ToString("o") + " " + e + Environment.NewLine);
            }
            catch { }
        }
    }
}
