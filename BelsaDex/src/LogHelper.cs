/*
 * Appends timestamped lines to daily log files under a fixed folder, with one subfolder per date.
 * A single lazily created instance serves all callers. WriteException formats an exception's type,
 * message, source and stack trace into text and passes it to WriteLog at Error level. WriteLog
 * swallows every failure, so logging never throws to the caller.
 */
using System;
using System.IO;

namespace BelsaDex
{
    public class LogHelper
    {
        public enum LogType { All, Information, Debug, Success, Failure, Warning, Error}
        /// <summary>
        /// Shared by every WriteLog call, so appends from threads in this process do not interleave
        /// within a file.
        /// </summary>
        private static object logLock = new object();
        private  static LogHelper _instance;
        /// <summary>
        /// Rewritten on every WriteLog call from the current date rather than kept from an earlier
        /// call.
        /// </summary>
        private static string logFileName;
        
        private LogHelper()
        {
        }
        public static LogHelper Instance
        {
            get
            {
                // The instance is created on first access without locking; the lock object is
                // made once, with the class.
                if (_instance == null)
                {
                    //如果类的实例不存在则创建，否则直接返回
                    _instance = new LogHelper();
                }
                return _instance;
            }

        }


        public void WriteLog(string logContent, LogType logType = LogType.Information, string fileName = null)
        {
            try
            {
                var configDir = @"C:\\MelnonexMilestoneConfig";
                if (!Directory.Exists(configDir + "\\Log"))
                {
                    Directory.CreateDirectory(configDir + "\\Log");
                }
                // One date string names both the day folder and the default file name, so each
                // day's logs land in their own folder.
                var currentDateStr = DateTime.Now.ToString("yyyy-MM-dd");
                // The file name follows the day folder, also after midnight.
                logFileName = currentDateStr + ".log";
                if (!Directory.Exists(configDir + "\\Log\\" + currentDateStr))
                {
                    Directory.CreateDirectory(configDir + "\\Log\\" + currentDateStr);
                }
                // A line reads like `14:05:09: Error: text`. Multi-line content, such as
                // WriteException's text, follows the header unchanged.
                var logStrArr = new string[] { DateTime.Now.ToString("HH:mm:ss") + ": " + logType.ToString() + ": " + logContent };
                // A caller-given name becomes a prefix: "camera" gives `camera_<date>.log` in the
                // same day folder as the default file.
                if (!string.IsNullOrEmpty(fileName))
                {
                    fileName = fileName + "_" + logFileName;
                }
                else
                {
                    fileName = logFileName;
                }
                lock (logLock)
                {
                    
                    // AppendAllLines creates the file if it is missing and ends the entry with a
                    // newline.
                    File.AppendAllLines(configDir + "\\Log\\" + currentDateStr + @"\" + fileName, logStrArr);
                }
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// Does nothing when the exception is null. The optional text becomes the first line, and
        /// the entry always goes to the default daily file.
        /// </summary>
        public void WriteException(Exception exception, string specialText = null)
        {
            if (exception != null)
            {
                var exceptionType = exception.GetType();
                var logText = string.Empty;
                if (!string.IsNullOrEmpty(specialText))
                {
                    logText += specialText + Environment.NewLine;
                }
                // The continuation labels are indented so that they line up under the exception
                // header in the log.
                logText += "Exception: " + exceptionType.Name + Environment.NewLine;
                logText += "               Message: " + exception.Message + Environment.NewLine;
                logText += "               Source: " + exception.Source + Environment.NewLine;
                logText += "               StackTrace: " + exception.StackTrace + Environment.NewLine;
                WriteLog(logText, LogHelper.LogType.Error);
            }

        }
    }

}
