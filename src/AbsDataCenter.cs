/*
 * Checks that a SQL Server given by a connection string is reachable and accepts its login, and
 * holds the state and helpers shared by the background data-center workers. TestDBService takes
 * the host and port from the DataSource, probes the port with a timed TCP connect through
 * TestConnection, and only then opens a real connection through TestDbLogin. Subclasses keep the
 * DataCenterPara passed to Start and loop while its IsRund flag holds. IsDbaActive tells them when
 * to pause.
 */
using BC.InterfaceLib.Repositories;
using BC.SDKLog;
using FacPUB;
using FrmBC.ErpDB;
using FrmBCApi.DBInfo;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Sockets;
using System.Security;

namespace DordaNia
{
    public abstract class AbsDataCenter : IDataCenter
    {
        protected DateTime _LastModify;
        /// <summary>
        /// Kept by Start; worker loops check its IsRund flag before each pass.
        /// </summary>
        protected DataCenterPara _IsRund;

        public static object asyn = new Object();
        public abstract void Start(ref DataCenterPara IsRund);
        public abstract void Stop();
        public abstract void Rund();


        /// <summary>
        /// 测试数据库服务器可以正常连接
        /// </summary>
        public static bool TestDBService(string con)
        {
            SqlConnection sn = new SqlConnection(con);
            string DataSource = sn.DataSource;
            string ip = "";
            string port = "";
            string[] ss;
            if (!string.IsNullOrWhiteSpace(DataSource))
            {
                // A DataSource like "host,1433" splits into host and port; without a comma the SQL
                // Server default 1433 is assumed. A protocol prefix ("tcp:") and an instance name
                // ("\SQLEXPRESS") are not part of the host.
                ss = DataSource.Split(new char[] { ',' });
                // Example: "tcp:srv\SQLEXPRESS,1500" gives ip "srv" and port "1500", while "srv"
                // alone gives ip "srv" and port "1433".
                if (ss.Length > 0) { ip = ss[0].Split(':').Last().Split('\\')[0]; }
                if (ss.Length > 1) { port = ss[1]; }
                else
                {
                    port = "1433";
                }
            }
            else
            {
                Console.WriteLine("数据库服务器地址填写不正确:" + DataSource);
                return false;
            }
            /////测试 sql 服务器可以正常连接
            bool ok = TestConnection(ip, int.Parse(port), 3000);
            // The TCP probe above reports an unreachable host within 3000 ms, before any login is
            // tried; a non-numeric port part would already have made int.Parse throw.
            if (ok)
            {
                //测试账号密码正常
                bool testDb = TestDbLogin(sn);
                if (testDb == false) { return false; }
            }
            else
            {
                Console.WriteLine("数据库服务器地址填写不正确:" + DataSource);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Success means the server accepted the login in the connection string. The connection is
        /// closed in finally either way, and only the error message is printed.
        /// </summary>
        private static bool TestDbLogin(SqlConnection sn)
        {
            try
            {
                sn.Open();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
            finally
            {
                sn.Close();
            }
        }


        /// <summary>
        /// 测试一个ip => 可访问
        /// </summary>
        /// <param name="port">22101</param>
        /// <param name="millisecondsTimeout">3000</param>
        public static bool TestConnection(string host, int port, int millisecondsTimeout)
        {
            var tcpClient = new TcpClient();
            try
            {
                // WaitOne blocks for at most millisecondsTimeout and its result is ignored.
                // Connected alone decides, so a connect still pending at the timeout counts as
                // unreachable. Errors such as an unresolvable host go to the caller.
                var ar = tcpClient.BeginConnect(host, port, null, null);
                ar.AsyncWaitHandle.WaitOne(millisecondsTimeout);
                return tcpClient.Connected;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                tcpClient.Close();
            }
        }


        protected static bool IsDbaActive()
        {
            string[] days = new string[] { "5.12", "5.13", "5.14", "11.11", "11.12", "11.13", "11.14", "11.15", "11.16", "12.12", "12.13", "12.14", "12.15" };//促销日
            DateTime now = DateTime.Now;
            return IsDbaActiveByTime(days, now);
        }

        /// <summary>
        /// True only on Sunday or Wednesday (DayOfWeek 0 or 3) from 01:00 to 07:59, and never on a
        /// listed day. The key has no zero padding, so 3 May is "5.3". Sunday 12 November at 03:00
        /// gives "11.12", which is listed, so the result is false. Each true result also clears
        /// logs.
        /// </summary>
        private static bool IsDbaActiveByTime(string[] days, DateTime now)
        {
            string key = now.Month.ToString() + "." + now.Day.ToString();
            if (days.Contains(key)) return false;

            if (new int[] { 3, 0 }.Contains((int)now.DayOfWeek))
            {
                if (now.Hour >= 1 && now.Hour <= 7)
                {
                    APILoger.AotuoClearLog();
                    APILoger.deleteLog(@"C:\Windows\System32", "*topsdk.log", APILoger.DeleteDays);
                    return true;
                }
                return false;
            }

            return false;

        }



        public DateTime LastModify { set { this._LastModify = value; } get { return this._LastModify; } }
        public string Name { protected set; get; }
        public int Type { protected set; get; }

        public void JobCallBackHandle(Object sender, FrmBCApi.Event.JobCallBackEventArgs e)
        {
            Loger.WriteQueueLog(e.Msg);
        }

        protected AbsDataCenter()
        {
        }



        public static void WriteEndQueueLog()
        {
            Loger.WriteQueueLog("---------------------------------------------------本次更新结束" + DateTime.Now.ToString() + "----------------------------------------------------------");
            Loger.WriteQueueLog("------------------------------------------------------------------------------------------------------------------------");
        }


        /// <summary>
        /// 异常信息处理
        /// </summary>
        /// <param name="e"></param>
        /// <param name="msg"></param>
        public void CallBackException(Object e, string msg)
        {
            Loger.WriteLog(msg);
        }
    }
}
