/*
 * Runs a background loop that, about every two seconds, refreshes the server and session lists and
 * fetches the shops to sync refunds for from spBC_RefundGetShops. For each shop it checks the
 * newest BC_Log_Refund entry against the company's BC053 interval and skips shops synced too
 * recently. It then picks a refund repository by OnlineType, wires its callbacks to this object
 * and calls Downd. While IsDbaActive reports true, the loop and the per-shop steps wait 500 ms and
 * skip work. Start must run before Stop, because Stop aborts the thread that Start creates.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using BC.InterfaceLib.Repositories;
using FacPUB;
using FrmBCApi;
using Utility;

namespace DordaNia
{
    /// <summary>
    /// 同步退款
    /// </summary>
    public class RefundDataCenter : AbsDataCenter
    {
        /// <summary>
        /// Created by Start and aborted and cleared by Stop, so calling Stop without Start
        /// dereferences null.
        /// </summary>
        Thread _main = null;
        public RefundDataCenter()
        {
            this.Name = "同步退款数据线程";
            Type = 1;
        }
        public override void Start(ref DataCenterPara IsRund)
        {
            _IsRund = IsRund;
            _main = new Thread(new ThreadStart(Rund));
            _main.IsBackground = true;
            _main.Start();
        }

        public override void Stop()
        {
            _main.Abort();
            _main = null;
        }
        public override void Rund()
        {
            Console.WriteLine(this.Name + "已经启动！");
            // The loop ends only after the shared flag is cleared, which is checked once per pass.
            while (_IsRund.IsRund)
            {
                try
                {
                    // Updated on every pass, including passes that only wait out the IsDbaActive
                    // window.
                    this.LastModify = DateTime.Now;
                    // While IsDbaActive is true, the loop polls every 500 ms and does no sync.
                    if (IsDbaActive())
                    {
                        Thread.Sleep(500);
                        continue;
                    }
                    UpdateRow();
                    Thread.Sleep(TimeSpan.FromSeconds(2));
                }
                catch (Exception exp)
                {
                    Console.WriteLine(exp.Message);
                    Console.WriteLine(exp.StackTrace);  //输出报错的详细信息
                    Loger.WriteLog(exp);
                    Loger.WriteQueueLog(exp.Message);
                    // The one-second pause after an error keeps a repeating failure from spinning
                    // the loop.
                    Thread.Sleep(1000);
                }
            }
        }

        private void UpdateRow()
        {
            //更新服务器列表
            Service1.UpdateDbInfo(false);
            //更新Session列表
            AbsAPI.UpdateSessionsStatic();
            const string sql = " execute spBC_RefundGetShops  ";
            DataTable tb = FacPUB.Wordbook.ExecutQuery(sql);
            // A null or empty shop list ends this pass after a queue log line. The loop retries
            // two seconds later.
            if (tb == null || tb.Rows.Count == 0)
            {
                Loger.WriteQueueLog("没有可同步退款的店铺！");
                return;
            }

            foreach (DataRow dr in tb.Rows)
            {
                string shopName = dr.Field<string>("ShopName");
                Console.WriteLine(shopName);
                // During the IsDbaActive window the current shop is skipped for this pass, not
                // retried. The loop moves on to the next shop after 500 ms.
                if (IsDbaActive())
                {
                    Console.WriteLine("dba时间！！！");
                    Thread.Sleep(500);
                    continue;
                }
                var type = dr["OnlineType"].ToString();
                var secretKey = dr["AppSecret"].ToString();
                var companyId = dr.Field<string>("CompanyID");
                var nick = dr.Field<string>("SellCode");
                var shopId = dr.Field<string>("ShopID");
                #region 是否更新过
                //1、查询是否到下载退款的时间
                string sqlupd = @" SELECT TOP 1* FROM [BC_Log_Refund] r WHERE r.companyid ='{0}' AND r.shopid='{1}' ORDER BY r.adddtm desc ";
                // Reads the newest refund log row for this company and shop. A shop with no row
                // has no interval check and is synced at once.
                var dtUpdate = FacPUB.Wordbook.ExecutQuery(string.Format(sqlupd, SqlText(companyId), SqlText(shopId)));
                if (dtUpdate != null && dtUpdate.Rows.Count > 0)
                {
                    #region 取得退款单同步间隔时间
                    //根据参数文件的设置决定是否继续执行，判断间隔时长
                    sqlupd = @"SELECT d.SysParaValue FROM dbo.Sys_ParameterDetail d WHERE d.CompanyID='{0}' AND d.SysParaCode='BC053'";
                    object obj = FacPUB.Wordbook.ExecuteScalar<object>(string.Format(sqlupd, SqlText(companyId)));
                    long dwMin = 0;
                    // A missing, non-numeric, zero or negative BC053 value falls back to 180.
                    long.TryParse(Convert.ToString(obj), out dwMin);
                    if (dwMin <= 0)
                    {
                        dwMin = 180;
                    }
                    #endregion

                    long dw = dwMin;
                    DateTime dtNow = DateTime.Now;
                    DateTime dtLast = Convert.ToDateTime(dtUpdate.Rows[0]["AddDTM"]);//...上次同步[BC_Log_Refund]表数据时间
                    // The elapsed time is measured in seconds and compared directly with the BC053
                    // value. For example, with the default 180, a last log 100 seconds ago gives
                    // 100 < 180, so the shop is skipped and logged.
                    double dbMin = dtNow.Subtract(dtLast).TotalSeconds;
                    if (dbMin >= dw)  //相差时间大于配置的时间
                    {

                    }
                    else
                    {
                        Loger.WriteQueueLog("上次同步时间为：" + dtLast.ToString("yyyy-MM-dd HH:mm:ss") + ",当前时间:" + dtNow.ToString("yyyy-MM-dd HH:mm:ss") + ",未到同步数据的时间." + shopName);
                        continue;
                    }
                }
                #endregion

                // Shops whose type is not in this list get no sync and no five-second pause.
                var allowOlNew = new[] { "0", "14", "18", "21", "24", "4" };
                if (allowOlNew.Contains(type))
                {
                    if (type == "14")
                    {
                        // Each repository gets this object's JobCallBackHandle and
                        // CallBackException handlers. IsWindowsService is set to true before Downd
                        // starts the download.
                        var repository = new RefundShopNcRepositories(companyId,
                            nick,
                            shopId);
                        repository.CallBack = this.JobCallBackHandle;
                        repository.CallBackException = CallBackException;
                        repository.IsWindowsService = true;
                        repository.Downd();
                    }
                    else if (type == "18") //拼多多秒杀
                    {
                        var repository = new RefundigroubuyRepositories(companyId,
                             nick,
                             shopId);

                        repository.CallBack = this.JobCallBackHandle;
                        repository.CallBackException = CallBackException;
                        repository.IsWindowsService = true;
                        repository.Downd();
                    }
                    else if (type == "13")
                    {
                        var repository = new RefundBaoShenRepositories(companyId,
                            nick, shopId);
                        repository.CallBack = this.JobCallBackHandle;
                        repository.CallBackException = CallBackException;
                        repository.IsWindowsService = true;
                        repository.Downd();
                    }
                    else if (type == "0") //淘宝
                    {
                        //天猫同步退款
                        if (string.IsNullOrWhiteSpace(secretKey))
                            continue;  //淘宝API需要从服务器取得SecretKey，因此先判断是否取到Key，若没有值则继续取下一个店铺
                        // This repository and RefundJDRepositories are filled through properties,
                        // including ShopName and OnlineType, instead of constructor arguments.
                        var repository = new TmcRepositories();
                        repository.CompanyID = companyId;
                        repository.ShopID = shopId;
                        repository.ShopName = shopName;
                        repository.IsWindowsService = true;
                        repository.OnlineType = type;
                        repository.Nick = nick;
                        repository.CallBack = this.JobCallBackHandle;
                        repository.CallBackException = CallBackException;
                        repository.Downd();
                    }
                    else if (type == "21") //分期乐
                    {
                        var repository = new RefundFenQiLeRepositories(companyId,
                            nick, shopId);
                        repository.CallBack = this.JobCallBackHandle;
                        repository.CallBackException = CallBackException;
                        repository.IsWindowsService = true;
                        repository.Downd();

                    }
                    //My_JIT
                    else if (type == "24")
                    {
                        var repository = new RefundJITRepositories(companyId,
                                                    nick, shopId);
                        repository.CallBack = this.JobCallBackHandle;
                        repository.CallBackException = CallBackException;
                        repository.IsWindowsService = true;
                        repository.Downd();
                    }
                    else if (type == "4") //京东
                    {
                        var repository = new RefundJDRepositories();
                        repository.CompanyID = companyId;
                        repository.ShopID = shopId;
                        repository.ShopName = shopName;
                        repository.IsWindowsService = true;
                        repository.OnlineType = type;
                        repository.Nick = nick;
                        repository.CallBack = this.JobCallBackHandle;
                        repository.CallBackException = CallBackException;
                        repository.Downd();
                    }
                    // Runs after each handled shop, so a pass over n listed shops waits at least
                    // 5·n seconds. A type "0" shop with a blank AppSecret leaves early and skips
                    // this pause.
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                }
            }
        }

        private static string SqlText(object value)
        {
            // Doubles single quotes for SQL literals, and null becomes an empty string.
            return Convert.ToString(value).Replace("'", "''");
        }
    }
}
