using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Lorrevo.EmailSync
{
    /// <summary>
    /// Utility class to log info and error messages to file.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Gets or sets a value indicating whether verbose logging is enabled.
        /// </summary>
        public static bool VerboseLogging { get; set; }

        /// <summary>
        /// Gets the full path to the current log file.
        /// </summary>
        public static string LogFilePath { get; private set; }

        /// <summary>
        /// Gets the full path to the current error file.
        /// </summary>
        public static string ErrorFilePath { get; private set; }

        /// <summary>
        /// Gets the full path to the folder where the log files are saved.
        /// </summary>
        public static string LogFolderPath { get { return Application.LocalUserAppDataPath; } }

        /// <summary>
        /// File stream object for logging.
        /// </summary>
        private static TextWriter logWriter = null;

        /// <summary>
        /// File stream object for error logging.
        /// </summary>
        private static TextWriter errorWriter = null;

        /// <summary>
        /// The creation date of the current file.
        /// </summary>
        private static DateTime fileDate;

        /// <summary>
        /// Lets one thread at a time roll over to new files and write to them.
        /// </summary>
        private static readonly object fileLock = new object();

        /// <summary>
        /// Static constructor to trigger creation of log files if 
        /// not yet done.
        /// </summary>
        static Logger()
        {
            // A failure here is swallowed, so the writers can stay null; later writes then fail
            // inside their own try blocks and are silently dropped until a date change triggers
            // another attempt.
            try { CreateLogFile(); } catch { }
        }

        /// <summary>
        /// Logs the message.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public static void LogInfo(string message)
        {
            StringBuilder sb = new StringBuilder("Info:  ");
            sb.Append(message);
            WriteInfo(sb.ToString());
        }

        /// <summary>
        /// Logs the message if verbose logging is enabled.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public static void LogVerbose(string message)
        {
            if (VerboseLogging)
            {
                StringBuilder sb = new StringBuilder("Info:  ");
                sb.Append(message);
                WriteInfo(sb.ToString());
            }
        }

        /// <summary>
        /// Logs the message as an error.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public static void LogError(string message)
        {
            StringBuilder sb = new StringBuilder("Error: ");
            sb.Append(message);
            // Errors go to both files, so the daily info log holds the full sequence of events and
            // the error log holds only failures.
            WriteInfo(sb.ToString());
            WriteError(sb.ToString());
        }

        /// <summary>
        /// Creates the log files.
        /// </summary>
        private static void CreateLogFile()
        {
            if (logWriter != null)
            {
                logWriter.Close();
            }
            if (errorWriter != null)
            {
                errorWriter.Close();
            }

            string info, errors;
            // Both names come from the date, so all runs on one day share a file, e.g.
            // "2024-03-05.log" and "2024-03-05.errors.log".
            info = DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            errors = DateTime.Now.ToString("yyyy-MM-dd") + ".errors.log";

            LogFilePath = LogFolderPath + @"\" + info;
            ErrorFilePath = LogFolderPath + @"\" + errors;

            // Append mode reopens the same day's file after a restart instead of truncating it,
            // and FileShare.ReadWrite lets the file be opened by a viewer while it is being
            // written.
            logWriter = TextWriter.Synchronized(new StreamWriter(new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)));
            errorWriter = TextWriter.Synchronized(new StreamWriter(new FileStream(ErrorFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)));
            fileDate = DateTime.Now;
            // Cleanup runs only when files are created, that is at startup and at each day change.
            DeleteOldLogFiles();
        }

        /// <summary>
        /// Deletes log files older than 30 days from the log 
        /// folder. Doesn't throw error if it can't delete
        /// the log file.
        /// </summary>
        private static void DeleteOldLogFiles()
        {
            try
            {
                DirectoryInfo info = new DirectoryInfo(LogFolderPath);
                // The "*.log" pattern matches both the info and the ".errors.log" files.
                FileInfo[] logs = info.GetFiles("*.log", SearchOption.TopDirectoryOnly);

                DateTime oldest = DateTime.Now.AddDays(-30);
                foreach (FileInfo log in logs)
                {
                    try
                    {
                        // Age is judged by creation time, not by the date in the file name, so a
                        // copied or recreated file is kept for thirty days from when it appeared.
                        if (log.CreationTime < oldest)
                        {
                            // A file still held open elsewhere fails to delete here and is skipped
                            // without stopping the loop.
                            log.Delete();
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Logs the message.
        /// </summary>
        /// <param name="message">The message to log.</param>
        private static void WriteInfo(string message)
        {
            try
            {
                lock (fileLock)
                {
                    // Rolls over to a new pair of files when the calendar day changes; comparing both
                    // year and day of year keeps, say, 1 January of next year from matching 1 January
                    // of this one.
                    if (DateTime.Now.Year != fileDate.Year ||
                        DateTime.Now.DayOfYear != fileDate.DayOfYear)
                    {
                        CreateLogFile();
                    }

                    StringBuilder sb = new StringBuilder();
                    sb.Append(DateTime.Now.ToString()).Append(" - ").Append(message);
                    logWriter.WriteLine(sb.ToString());
                    // Flushing after every line keeps the file current if the process ends without
                    // Close being called.
                    logWriter.Flush();
                }
            }
            catch { }
        }

        /// <summary>
        /// Logs the message as an error.
        /// </summary>
        /// <param name="message">The message to log.</param>
        private static void WriteError(string message)
        {
            try
            {
                lock (fileLock)
                {
                    if (DateTime.Now.Year != fileDate.Year ||
                        DateTime.Now.DayOfYear != fileDate.DayOfYear)
                    {
                        CreateLogFile();
                    }

                    StringBuilder sb = new StringBuilder();
                    sb.Append(DateTime.Now.ToString()).Append(" - ").Append(message);
                    errorWriter.WriteLine(sb.ToString());
                    errorWriter.Flush();
                }
            }
            catch { }

        }

        /// <summary>
        /// Closes the active file streams.
        /// </summary>
        public static void Close()
        {
            // The writers are not set to null, so a write after Close fails and is dropped until
            // the next day change reopens the files.
            if (logWriter != null)
            {
                logWriter.Close();
            }
            if (errorWriter != null)
            {
                errorWriter.Close();
            }
        }
    }
}
