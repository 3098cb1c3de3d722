/*
 * Runs the built service end to end under mono-service, and tests two start-up pieces directly:
 * the database probe and the installer names. Helpers find the executable's folder, read today's
 * log file and poll a condition against a deadline. The end-to-end test uses one pick-up request
 * to show that a worker reached the database. It then stops the process with SIGTERM and waits for
 * it to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DordaNia.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// The service writes its day log next to its executable, so paths start from the
        /// assembly's location.
        /// </summary>
        static string ExeDir { get { return Path.GetDirectoryName(typeof(Service1).Assembly.Location); } }

        static string TodayLog()
        {
            var f = Path.Combine(ExeDir, "DordaNiaLog" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            if (!File.Exists(f)) return "";
            // FileShare.ReadWrite lets the log be read while the running service has it open for
            // writing.
            using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(s).ReadToEnd();
        }

        static bool WaitFor(Func<bool> done, int seconds)
        {
            // Polls every 200 ms until the condition holds or the deadline passes, then checks
            // once more so that a late success still counts.
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < until) Thread.Sleep(200);
            return done();
        }

        // mono-service 启动服务，OnStart 写日志并启动各作业线程，作业用 ERP 库；SIGTERM 经 OnStop 停止。
        [Fact]
        public void ServiceStartsWorkersOnTheDatabaseAndStopsOnSigterm()
        {
            ErpDb.Clear("SD_Inv_PickUp_ToCreatePos", "SD_Inv_PickUpMaster", "SD_Pos_SaleMaster", "BC_Sal_OrderMaster");
            ErpDb.Exec("INSERT INTO BC_Sal_OrderMaster (CompanyID, BillNo) VALUES ('C1', 'SO1')");
            ErpDb.Exec("INSERT INTO SD_Inv_PickUpMaster (CompanyID, BillNo, SourceBillNo) VALUES ('C1', 'PK1', 'SO1')");
            ErpDb.Exec("INSERT INTO SD_Inv_PickUp_ToCreatePos (CompanyID, BillNo, UserID, isCreate) VALUES ('C1', 'PK1', 'U1', 0)");
            var stdout = new StringBuilder();
            // --no-daemon keeps the service as this process, so its output can be read and its
            // process ID killed; -l names the lock file and -d the working directory.
            var psi = new ProcessStartInfo("mono-service",
                "--no-daemon -l:" + Path.Combine(Path.GetTempPath(), "dordania-test.lock") + " -d:" + ExeDir + " DordaNia.exe")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
            };
            // A UTF-8 locale lets the Chinese messages pass through the redirected output intact.
            psi.EnvironmentVariables["LANG"] = "zh_CN.UTF-8";
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Only log text written after this length counts, so entries from earlier runs on the
            // same day are ignored.
            var before = TodayLog().Length;
            using (var p = Process.Start(psi))
            {
                // Output and error lines arrive on other threads, so both are appended to one
                // builder under a lock.
                p.OutputDataReceived += (s, e) => { lock (stdout) stdout.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                p.ErrorDataReceived += (s, e) => { lock (stdout) stdout.AppendLine(e.Data); };
                p.BeginErrorReadLine();
                try
                {
                    Func<string> output = () => { lock (stdout) return stdout.ToString(); };
                    // The collected output is the failure message, so a failed start shows what
                    // the service printed.
                    Assert.True(WaitFor(() => output().Contains("同步库存线程已经启动！"), 30), output());
                    Assert.Contains("Service Started", TodayLog().Substring(before));
                    // isCreate turning to 1 shows that a job thread worked against the ERP
                    // database.
                    Assert.True(ErpDb.Until(() => Convert.ToInt32(ErpDb.Scalar("SELECT isCreate FROM SD_Inv_PickUp_ToCreatePos")) == 1));
                }
                finally
                {
                    // SIGTERM is sent in finally so the service stops even when a start check
                    // fails.
                    Process.Start("kill", "-TERM " + p.Id).WaitForExit();
                }
                Assert.True(WaitFor(() => TodayLog().Substring(before).Contains("Service Stop"), 30));
                // 作业线程在 catch 里最长睡 1 分钟，线程中止要等它睡完，进程才退出。
                Assert.True(p.WaitForExit(90000));
            }
        }

        // 启动时的数据库探测：数据源带协议前缀和实例名时，探测其主机与端口。
        [Fact]
        public void StartProbeReachesTheHostOfAPrefixedDataSource()
        {
            // Port 0 lets the system pick a free port, which is read back next.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The data source has a tcp: prefix, an instance name after the backslash and the
                // port after the comma; Connect Timeout 1 keeps the probe short.
                AbsDataCenter.TestDBService(@"Data Source=tcp:127.0.0.1\ERP," + port + ";Initial Catalog=erp;User ID=erp;Password=erp;Connect Timeout=1");
                Assert.True(listener.Pending());
            }
            finally
            {
                listener.Stop();
            }
        }

        // 安装程序的服务名称取自 exe 配置的 appSettings，缺省时用默认值。
        [Fact]
        public void InstallerNamesComeFromAppSettingsElseDefaults()
        {
            // The executable's own .config file is edited and is always restored in finally.
            var config = typeof(Service1).Assembly.Location + ".config";
            var original = File.ReadAllText(config);
            try
            {
                File.WriteAllText(config, original.Replace("</configuration>",
                    "<appSettings><add key=\"ServiceName\" value=\"BC.Test\" /><add key=\"DisplayName\" value=\"测试服务\" /></appSettings></configuration>"));
                var named = Names();
                Assert.Equal(new[] { "BC.Test", "测试服务" }, named.Take(2));
                // The description does not come from these settings and keeps its fixed ending.
                Assert.EndsWith("ERP电商自动下载订单及自动同步库存模块", named[2]);

                File.WriteAllText(config, original);
                var defaults = Names();
                Assert.Equal("BC.Service", defaults[0]);
                Assert.EndsWith("ERP[电商自动同步服务]", defaults[1]);
                Assert.EndsWith("ERP电商自动下载订单及自动同步库存模块", defaults[2]);
            }
            finally
            {
                File.WriteAllText(config, original);
                // Rerunning the static initializer after restoring the file leaves
                // BCServiceConfiger with default values for the tests that follow.
                typeof(BCServiceConfiger).TypeInitializer.Invoke(null, null);
            }
        }

        static string[] Names()
        {
            // The static initializer is rerun so BCServiceConfiger reads the config file as it is
            // now; the single ServiceInstaller then reports the resulting names.
            typeof(BCServiceConfiger).TypeInitializer.Invoke(null, null);
            var installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
            return new[] { installer.ServiceName, installer.DisplayName, installer.Description };
        }
    }
}
