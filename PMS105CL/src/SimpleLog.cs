using System;
using System.IO;

namespace PMS105CL
{
    /// <summary>
    /// Writes one log file a day, named from the prefix, and hands every written line to
    /// BROADCAST_LOG. A line marked verbose is written only when verbose logging was asked for.
    /// </summary>
    public static class SimpleLog
    {
        public enum Severity
        {
            Info,
            Audit,
            Warning,
            Error,
            Exception
        }

        public static Action<string> BROADCAST_LOG = null;

        private static readonly object locker = new object();
        private static string logFolder = "";
        private static string prefix = "";
        private static bool verboseLog = false;
        [ThreadStatic]
        private static bool broadcasting;

        public static void SetLogFile(string folder, string logPrefix = "", bool isVerbose = false)
        {
            Common.InsureFolderExisting(folder);
            lock (locker)
            {
                logFolder = folder;
                prefix = logPrefix ?? "";
                verboseLog = isVerbose;
            }
        }

        public static void Info(string msg, bool verbose = false) => Log(msg, Severity.Info, verbose);

        public static void Log(Exception ex) => Log(ex.ToString(), Severity.Exception);

        public static void Log(string msg, Severity severity = Severity.Info, bool verbose = false)
        {
            if (verbose && !verboseLog)
                return;
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{severity}] {msg}";
            lock (locker)
            {
                try
                {
                    if (logFolder.Length > 0)
                        File.AppendAllText(Path.Combine(logFolder, $"{prefix}{DateTime.Now:yyyy-MM-dd}.log"), line + Environment.NewLine);
                }
                catch (Exception)
                {
                }
            }
            // A subscriber that logs its own failure must not be handed that line again.
            if (broadcasting)
                return;
            broadcasting = true;
            try { BROADCAST_LOG?.Invoke(line); }
            finally { broadcasting = false; }
        }
    }
}
