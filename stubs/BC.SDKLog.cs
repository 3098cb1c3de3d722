// 替身：厂商 BC.SDKLog 的日志清理设置与方法。
using System;
using System.IO;

namespace BC.SDKLog
{
    public static class APILoger
    {
        /// <summary>日志存档的子目录名</summary>
        public static string BCLogs = "BCLogs";
        /// <summary>超过此天数的日志移入 BCLogs</summary>
        public static int MoveDays = 15;
        /// <summary>BCLogs 中超过此天数的日志删除</summary>
        public static int DeleteDays = 30;

        /// <summary>
        /// 清理程序目录下 BCLogs 中超过 DeleteDays 天的日志。
        /// </summary>
        public static void AotuoClearLog()
        {
            deleteLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BCLogs), "*", DeleteDays);
        }

        /// <summary>
        /// 删除目录中符合 searchPattern 且超过 days 天未改的文件；目录不存在时什么也不做。
        /// </summary>
        public static void deleteLog(string dir, string searchPattern, int days)
        {
            if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.GetFiles(dir, searchPattern))
            {
                try
                {
                    if (DateTime.Now.Subtract(File.GetLastWriteTime(f)).TotalDays >= days) File.Delete(f);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }
    }
}
