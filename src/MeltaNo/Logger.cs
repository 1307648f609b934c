/*
 * Appends timestamped lines to a single log file, filtered by a process-wide level. setup must run
 * before Log, which throws while either path part is empty. Each line that passes the filter also
 * goes to Trace.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace MeltaNo
{
    public enum LogLevel
    {
		Debug,
        Info,
        Error
    }

    public static class Logger
    {
        static string logPath = "";
        static string fileName = "";
        //INFO logs information msgs and above.  DEBUG logs debugging information and above, ERROR only logs errors.
        static string ServiceMode = "DEBUG";

        public static void setup(string logpath, string filename)
        {
            logPath = logpath;
            fileName = filename;
        }

        /// <summary>
        /// Case is ignored, and an unknown name falls back to INFO rather than keeping the current
        /// mode.
        /// </summary>
        public static void setLogLevel(string logLevel)
        {
            logLevel = logLevel.ToUpper();
            if (logLevel == "DEBUG" || logLevel == "INFO" || logLevel == "ERROR")
            {
                ServiceMode = logLevel;
            }
            else
            {
                //Default to info
                ServiceMode = "INFO";
            }
        }

        public static void Log(string logValue, LogLevel level = LogLevel.Info)
        {
            // Fails when either is empty.
            if (logPath == "" || fileName == "")
            {
				throw new Exception("logpath and filename have not been declared. Call Logger.setup() before Logger.Log().");
            }

			// Trace: in INFO mode a Debug message is skipped while an Error message is written.
			if (ServiceMode == "DEBUG" || 
				(ServiceMode == "INFO" && (level == LogLevel.Info || level == LogLevel.Error)) ||
				(ServiceMode == "ERROR" && level == LogLevel.Error))
            {
                Trace.WriteLine(logValue);
                //Trace writes are also written to the log file.
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }

                // The file is opened in append mode and closed after each line; the timestamp uses
                // a 12-hour clock with an AM/PM marker.
                using (StreamWriter w = new StreamWriter(logPath + "\\" + fileName, true))
                {
                    w.WriteLine(DateTime.Now.ToString("yyyy/MM/dd hh:mm:ss tt") + " (" + level.ToString().ToUpper() + ") " + logValue);
                }
            }
        }
    }
}
