using System;
using System.IO;

namespace DalviRo.Avatar.Util
{
    /// <summary>
    /// Il registro dell'add-in: una riga per evento in Desktop\Syvonor_Avatar_log.txt, il file che
    /// i messaggi d'errore dei comandi indicano all'utente. Scrivere nel registro non lancia mai:
    /// un registro che non si apre non deve fermare la passeggiata.
    /// </summary>
    internal static class Log
    {
        private const string FileName = "Syvonor_Avatar_log.txt";

        // The renderer, the Revit thread and the UI all log, so appends are serialised.
        private static readonly object Gate = new object();
        private static readonly string FilePath = Locate();

        public static void Info(string message)  { Write("INFO ", message); }
        public static void Warn(string message)  { Write("WARN ", message); }

        /// <summary>The whole exception, stack included, since this is where the commands'
        /// messages send the user for details.</summary>
        public static void Error(string where, Exception ex)
        {
            Write("ERROR", where + ": " + (ex != null ? ex.ToString() : "(no exception)"));
        }

        /// <summary>
        /// Runs <paramref name="action"/>, and logs instead of rethrowing what it throws: for
        /// handlers (a window closing) whose caller has nobody to hand the exception to.
        /// </summary>
        public static void Guard(string where, Action action)
        {
            try { action?.Invoke(); }
            catch (Exception ex) { Error(where, ex); }
        }

        private static void Write(string level, string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message
                              + Environment.NewLine;
                lock (Gate)
                {
                    File.AppendAllText(FilePath, line);
                }
            }
            catch
            {
                // Nowhere left to report a failing log.
            }
        }

        private static string Locate()
        {
            // On the Desktop, where Strings.SeeLogFile sends the user.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), FileName);
        }
    }
}
