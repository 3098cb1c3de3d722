/*
 * Appends text lines to a daily log file in the application's base directory, or prints them to
 * the console when isConsole is set. Each file write takes the Msgs lock, runs AotuoClearLog, then
 * reopens the file and appends one line. The cleanup moves DordaNiaLog files older than
 * APILoger.MoveDays into a BCLogs subfolder, at most once a minute. It also deletes files older
 * than APILoger.DeleteDays from the folder named by APILoger.BCLogs. Errors during writing or
 * cleanup are printed to the console instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BC.SDKLog;



namespace DordaNia
{
    public class Loger : IDisposable
    {
        public static bool isConsole = false;
        /// <summary>
        /// WriteLog locks on this queue so that file writes from different threads happen one at a
        /// time.
        /// </summary>
        public static Queue<string> Msgs = new Queue<string>();
        public static int MAX = 10000;

        /// <summary>
        /// Set when the type is first initialized, so MoveBCLog does no scan until a log call
        /// arrives more than a minute after that.
        /// </summary>
        public static DateTime LastCheck = DateTime.Now;

        /// <summary>
        /// Gives, for example, DordaNiaLog20240305.log; on failure the path is empty and
        /// the write fails inside WriteLog's catch.
        /// </summary>
        private static string Path
        {
            get {
                var path = "";
                try
                {
                    var now = DateTime.Now;
                    var DateString=now.Year.ToString();
                        DateString+=now.Month.ToString().PadLeft(2, '0');
                        DateString+=now.Day.ToString().PadLeft(2, '0');
                    // BaseDirectory is the folder of the running program, not the working
                    // directory, so a service writes its log next to its executable.
                    path = AppDomain.CurrentDomain.BaseDirectory;
                    path = System.IO.Path.Combine(path, "DordaNiaLog" + DateString +  ".log");
                }
                catch (Exception ex) { 
                    Console.WriteLine(ex.Message);
                }
                return path;
            }
        }
        ~Loger()
        {
            // The finalizer and Dispose both end in Zero, which writes an exit line. Dispose
            // suppresses finalization, so a disposed instance writes that line only once.
            Zero();
        }
    #region 文本日志记录
        public static void WriteLog(Exception ex)
        {
            string str;
            str = "错误信息：" + ex.Message + "<br/>";
            str += "错误源：" + ex.Source + "<br/>";
            // Message, source and stack trace are joined with <br/> markers, and the current time
            // is appended after the stack trace.
            str += "堆栈信息：" + ex.StackTrace+"----"+System.DateTime.Now.ToString();
            WriteLog(str);
        }

        #region 原始版本中是static
        public static void WriteLog(string Msg)
        {
            try
            {
                if (isConsole)
                {
                    // Console mode writes nothing to disk and also skips the file cleanup.
                    Console.WriteLine(Msg);
                    return;
                }
                lock (Msgs)
                {
                    // Cleanup runs inside the lock before each write, so it cannot move the file
                    // while another WriteLog call is appending to it.
                    AotuoClearLog();
                    // The file is reopened for each message and appended by seeking to the
                    // end; the lock keeps writes from different threads in order. The using
                    // blocks close the file also when a write fails.
                    using (FileStream fs = new FileStream(Path, FileMode.OpenOrCreate, FileAccess.Write))
                    using (StreamWriter m_streamWriter = new StreamWriter(fs))
                    {
                        m_streamWriter.BaseStream.Seek(0, SeekOrigin.End);
                        m_streamWriter.WriteLine(Msg);
                        m_streamWriter.Flush();
                    }
                }
            }
            catch (Exception ex) {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.Message+ex.StackTrace);
            }
        }
        #endregion

        private static void MoveBCLog(string FilePath,int days=15) {
            try
            {
                DateTime now = DateTime.Now;
                // Throttles the scan to once per minute. Example: after a scan at 10:00:00, a call
                // at 10:00:30 returns at once, and a call at 10:01:10 scans again.
                if (now.Subtract(LastCheck).TotalMinutes > 1)
                {
                    LastCheck = now;
                }
                else {
                    return;
                }

                
                string dirName = System.IO.Path.GetDirectoryName(FilePath);

                string[] files = Directory.GetFiles(dirName, "DordaNiaLog*", SearchOption.TopDirectoryOnly);
                foreach (var f in files)
                {
                    var fi = new FileInfo(f);
                    if (DateTime.Now.Subtract(fi.CreationTime).TotalDays > days)
                    {
                        //开始移动文件
                        var destFileName = System.IO.Path.GetFileNameWithoutExtension(f);
                        var backupDir = System.IO.Path.Combine(dirName, "BCLogs");

                        if (!Directory.Exists(backupDir))
                        {
                            Directory.CreateDirectory(backupDir);
                        }

                        // Unlike in Path, the month and day are not padded here. The GUID keeps
                        // names unique when a file with the same name is moved again, and the
                        // moved file has no .log extension.
                        destFileName = System.IO.Path.Combine(backupDir, 
                            destFileName+"_"+DateTime.Now.Year.ToString()+DateTime.Now.Month.ToString()+DateTime.Now.Day.ToString());

                        var guid = Guid.NewGuid().ToString();
                        destFileName = destFileName+"_"+guid;
                        File.Move(f, destFileName);
                    }
                }
            }
            catch (Exception ex) {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Moved files keep the DordaNiaLog prefix, so this pattern finds them. Each file has its
        /// own try, so one locked file does not stop the rest. Because the test is &gt;=, days = 30
        /// deletes a file created exactly 30 days ago.
        /// </summary>
        public static void deleteLog(string path, int days = 30)
        {
            if (!Directory.Exists(path)) return;
            string[] files = Directory.GetFiles(path, "DordaNiaLog*");
            foreach (var f in files)
            {
                try
                {
                    var fi = new FileInfo(f);
                    if (DateTime.Now.Subtract(fi.CreationTime).TotalDays >= days)
                    {
                        fi.Delete();
                    }
                }
                catch (Exception ex) {
                    Console.WriteLine(ex.Message);
                }
            }
            
        }

        /// <summary>
        /// 记录数据
        /// </summary>
        public static void WriteQueueLog(string Msg)
        {
            Loger.WriteLog(Msg);
        }
        #endregion

        private static void AotuoClearLog()
        {
            try
            {
                string fileName = Loger.Path;

                string fpath = System.IO.Path.GetDirectoryName(fileName);
                // MoveBCLog receives the full file path and derives the folder itself; fpath is
                // then reused to build the folder path for deleteLog.
                MoveBCLog(fileName, BC.SDKLog.APILoger.MoveDays);

                fpath = System.IO.Path.Combine(fpath, BC.SDKLog.APILoger.BCLogs);
                deleteLog(fpath, BC.SDKLog.APILoger.DeleteDays);

            }
            catch (Exception ex) {
                Console.WriteLine(ex.Message + ex.StackTrace);
            }
        }
        static Action<string> Logger;
        public static Action<string> callBack {
            get { return Logger; }
            set { Logger = value; }
        }

        public static void Zero()
        {
            MAX = 0;
            Loger.WriteQueueLog("退出日志记录器！" + System.DateTime.Now.ToString());
        }
        #region IDisposable 成员
        public void Dispose()
        {
            Loger.Zero();
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
