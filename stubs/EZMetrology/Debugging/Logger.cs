// Stand-in for the EZMetrology framework's Logger and LogType (outside library, not available):
// each entry is written to the trace listeners and appended to a log file.
using System;
using System.Diagnostics;
using System.IO;

namespace EZMetrology.Debugging
{
    public enum LogType
    {
        Warning,
        Error,
        Exception,
        ProgramError,
        Fatal
    }

    public static class Logger
    {
        private static readonly object Sync = new object();
        private static readonly string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EZMetrology", "Log.txt");

        public static void Log(string message, LogType type, Exception exception = null)
        {
            string entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{type}] {message}";
            if (exception != null) entry += Environment.NewLine + exception;
            Trace.WriteLine(entry);
            lock (Sync)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    File.AppendAllText(LogPath, entry + Environment.NewLine);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Trace.WriteLine("Log file not writable: " + e.Message);
                }
            }
        }
    }
}
