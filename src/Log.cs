/*
 * A static file logger: Debug, Info, Warning and Error all go to WriteLog, which drops messages
 * below LogLevel, picks a file named by the day of the month under LogFolder, and writes one
 * timestamped line plus the exception text when one is given. All settings are static and shared
 * by every caller, and the file is opened and closed for each message. Any failure while writing
 * is swallowed, so logging never throws to its callers.
 */
using System;
using System.Text;
using System.IO;

namespace AlnoVia
{
    /// <summary>
    /// ログ出力クラス
    /// </summary>
    public class Log
    {
        //ログファイル名
        private static string logFolder = AppDomain.CurrentDomain.BaseDirectory + @"Log";
        /// <summary>
        /// Prefix of the file name; WriteLog appends the two-digit day of the month and ".log".
        /// </summary>
        private static string logFile = "Log";

        private static string logPath = "";

        /// <summary>
        /// SJIS is the first member, so it is the encoding in use until Encode is set.
        /// </summary>
        public enum EncodeMode
        {
            SJIS,
            UTF8,
        }
        /// <summary>
        /// The order matters: WriteLog filters with logLevel &lt;= logMode, so Debug is the lowest
        /// level; logLevel starts as Debug, so every message is written until LogLevel is set.
        /// </summary>
        public enum LogMode
        {
            Debug,
            Info,
            Warning,
            Error,
        }

        private static EncodeMode encodeMode;
        private static LogMode logLevel;

        public static EncodeMode Encode
        {
            get { return encodeMode; }
            set { encodeMode = value; }
        }

        public static LogMode LogLevel
        {
            get { return logLevel; }
            set { logLevel = value; }
        }

        public static string LogFolder
        {
            get { return logFolder; }
            set { logFolder = value; }
        }

        public static string LogFile
        {
            get { return logFile; }
            set { logFile = value; }
        }

        /// <summary>
        /// デバッグ情報
        /// </summary>
        public static void Debug(string msg)
        {
            WriteLog(LogMode.Debug,msg);
        }

        /// <summary>
        /// 情報
        /// </summary>
        public static void Info(string msg,Exception ex=null)
        {
            WriteLog(LogMode.Info,msg,ex);
        }

        public static void Warning(string msg)
        {
            WriteLog(LogMode.Warning, msg);
        }

        public static void Error(string msg, Exception ex= null)
        {
            WriteLog(LogMode.Error, msg, ex);
        }




        private static void WriteLog(LogMode logMode,string msg,Exception ex=null)
        {
            bool append = false;

            try
            {
                // Example: with LogLevel set to Warning, an Info call is dropped, while Warning
                // and Error calls are written.
                if (logLevel <= logMode)
                {
                    DateTime sysDate = DateTime.Now;

                    System.IO.Directory.CreateDirectory(logFolder);
                    // Only the day of the month is in the name, e.g. Log05.log on the 5th of every
                    // month, so each month reuses the same set of files.
                    logPath = logFolder + @"\" + logFile + sysDate.ToString("dd") + ".log";
                    


                    //今日の日付のログファイルが存在したら追記する
                    if(System.IO.File.Exists(logPath))
                    {                        
                        // Appends only when the file was last written today; a file left from an
                        // earlier month with the same day number is overwritten from the start.
                        if(System.IO.File.GetLastWriteTime(logPath).ToString("yyyyMMdd") == sysDate.ToString("yyyyMMdd"))
                        {
                            append = true;
                        }
                        else
                        {
                            append = false;
                        }
                        
                    }

                    //ファイル出力内容
                    string writeMsg;

                    string strLogLevel = "";
                    switch (logMode)
                    {
                        case LogMode.Debug:
                            strLogLevel = "[Debug]";
                            break;
                        case LogMode.Info:
                            strLogLevel = "[Info]";
                            break;
                        case LogMode.Warning:
                            strLogLevel = "[Warning]";
                            break;
                        case LogMode.Error:
                            strLogLevel = "[Error]";
                            break;
                        default:
                            break;
                    }

                    // A tab separates the timestamp from the level tag, and the message follows
                    // the tag with no space.
                    writeMsg = sysDate.ToString("yyyy/MM/dd HH:mm:ss") + "\t" + strLogLevel + msg;
                    if (ex != null)
                    {
                        writeMsg += Environment.NewLine + ex.ToString();
                    }

                    StreamWriter sw = null;
                    try
                    {
                        System.Text.Encoding ec = null;
                        switch (encodeMode)
                        {
                            case EncodeMode.SJIS:
                                ec = System.Text.Encoding.GetEncoding("Shift-JIS");
                                break;
                            case EncodeMode.UTF8:
                                ec = System.Text.Encoding.UTF8;
                                break;
                            default:
                                break;
                        }
                        // With append false, StreamWriter truncates an existing file before
                        // writing.
                        sw = new StreamWriter(logPath, append, ec);
                        sw.WriteLine(writeMsg);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Closing in finally releases the file even if WriteLine throws.
                        if(sw != null)
                        {
                            sw.Close();
                        }
                    }
                }
            }
            catch 
            {                
            }
        }


    }
}
