using System;
using System.IO;

namespace BelsaDex
{
    /// <summary>
    /// Singleton writing one line per call into a per-day folder under a fixed root.
    /// </summary>
    public class LogHelper
    {
        public enum LogType { All, Information, Debug, Success, Failure, Warning, Error}
        private static object logLock;
        private  static LogHelper _instance;
        private static string logFileName;
        
        private LogHelper()
        {
        }
        public static LogHelper Instance
        {
            get
            {
                // The instance is created on first access without locking, so two threads racing
                // here can each build the lock object.
                if (_instance == null)
                {
                    //如果类的实例不存在则创建，否则直接返回
                    _instance = new LogHelper();
                    logLock = new object();
                    var currentDateStr = DateTime.Now.ToString("yyyy-MM-dd");
                    // The file name is fixed by the date of first access, so after midnight lines
                    // go to the new day folder but keep the old date's file name.
                    logFileName = currentDateStr + ".log";
                }
                return _instance;
            }

        }


        public void WriteLog(string logContent, LogType logType = LogType.Information, string fileName = null)
        {
            try
            {
                var exeCurrentDir = @"C:\\MelnonexMilestoneConfig";
                if (!Directory.Exists(exeCurrentDir + "\\Log"))
                {
                    Directory.CreateDirectory(exeCurrentDir + "\\Log");
                }
                var currentDateStr = DateTime.Now.ToString("yyyy-MM-dd");
                if (!Directory.Exists(exeCurrentDir + "\\Log\\" + currentDateStr))
                {
                    Directory.CreateDirectory(exeCurrentDir + "\\Log\\" + currentDateStr);
                }
                // The hh format is a 12-hour clock with no AM/PM marker, so 09:15 and 21:15 both
                // print as 09:15:00.
                var logStrArr = new string[] { DateTime.Now.ToString("hh:mm:ss") + ": " + logType.ToString() + ": " + logContent };
                if (!string.IsNullOrEmpty(fileName))
                {
                    // A caller name is prefixed, giving for example Camera_2024-01-01.log.
                    fileName = fileName + "_" + logFileName;
                }
                else
                {
                    fileName = logFileName;
                }
                // The lock serialises appends within this process only; other processes writing
                // the same file are not covered.
                lock (logLock)
                {
                    
                    File.AppendAllLines(exeCurrentDir + "\\Log\\" + currentDateStr + @"\" + fileName, logStrArr);
                }
            }
            catch (Exception ex)
            { }
        }

        public void WriteException(Exception exception, string specialText = null)
        {
            if (exception != null)
            {
                var exceptionType = exception.GetType();
                var logStrArr = string.Empty;
                if (!string.IsNullOrEmpty(specialText))
                {
                    logStrArr += specialText + Environment.NewLine;
                }
                logStrArr += "Exception: " + exceptionType.Name + Environment.NewLine;
                logStrArr += "               Message: " + exception.Message + Environment.NewLine;
                logStrArr += "               Source: " + exception.Source + Environment.NewLine;
                logStrArr += "               StackTrace: " + exception.StackTrace + Environment.NewLine;
                // The whole block is passed as one entry, so only its first line carries the time
                // and type prefix.
                WriteLog(logStrArr, LogHelper.LogType.Error);
            }

        }
    }

}
