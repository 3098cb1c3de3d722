/*
 * Checks that one WriteLog call both appends to today's log file and tidies old files. Logs older
 * than MoveDays leave the base directory for the BCLogs folder under a suffixed name, and files in
 * BCLogs older than DeleteDays are removed.
 */
using System;
using System.IO;
using System.Linq;
using BC.SDKLog;
using Xunit;

namespace DordaNia.Tests
{
    public class LogerTests
    {
        /// <summary>
        /// Writes a one-character file and backdates its last-write time. The age checks go by that
        /// time, not by the date in the name, since the young file named for an old day is kept.
        /// </summary>
        static string Touch(string path, double daysOld)
        {
            File.WriteAllText(path, "x");
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
            return path;
        }

        // 当日日志；超过 MoveDays 的移入 BCLogs；BCLogs 中超过 DeleteDays 的删除。
        [Fact]
        public void WriteLogKeepsDayFileMovesOldOnesAndDeletesExpired()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var bak = Path.Combine(dir, APILoger.BCLogs);
            // Rebuilding BCLogs empty keeps files from earlier runs out of the single-match check.
            if (Directory.Exists(bak)) Directory.Delete(bak, true);
            Directory.CreateDirectory(bak);
            var old = Touch(Path.Combine(dir, "DordaNiaLog20000101.log"), APILoger.MoveDays + 1);
            var young = Touch(Path.Combine(dir, "DordaNiaLog20000102.log"), APILoger.MoveDays - 1);
            var expired = Touch(Path.Combine(bak, "DordaNiaLog19990101_1"), APILoger.DeleteDays + 1);
            var kept = Touch(Path.Combine(bak, "DordaNiaLog19990102_1"), APILoger.DeleteDays - 1);
            try
            {
                // Setting LastCheck two minutes back makes this write run the tidy-up pass.
                Loger.LastCheck = DateTime.Now.AddMinutes(-2);
                Loger.WriteLog("当日日志行");

                var today = Path.Combine(dir, "DordaNiaLog" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                Assert.Contains("当日日志行", File.ReadAllText(today));
                Assert.False(File.Exists(old));
                // The moved file keeps its base name with an underscore suffix in place of its
                // extension, and exactly one such copy must exist.
                Assert.Single(Directory.GetFiles(bak, "DordaNiaLog20000101_*"));
                Assert.True(File.Exists(young));
                Assert.False(File.Exists(expired));
                Assert.True(File.Exists(kept));
            }
            finally
            {
                // Today's log is left in place; only files this test still owns are removed.
                File.Delete(young);
                Directory.Delete(bak, true);
            }
        }
    }
}
