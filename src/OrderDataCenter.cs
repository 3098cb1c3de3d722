/*
 * Runs a background loop that repeatedly loads the shop list from the database, filters it with a
 * DataTable.Select expression, and downloads each qualifying shop's orders through
 * OrderRepositories. Start launches a single main thread on Rund. Each pass calls UpdateRow, which
 * cuts the matching shops into up to four slices, runs one worker thread per slice and joins them
 * all before the next pass. For every shop, ThreadUpdateRow reads the company's parameter rows to
 * decide whether it may be downloaded, then calls SetUpdateOrders. That method either walks back
 * from an end time in fixed-hour windows or, in wait-send mode for online types "0" and "4",
 * resumes from the last recorded page; the run flag shared through DataCenterPara decides when the
 * loop ends.
 */
using FacPUB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using FrmBCApi.DBInfo;
using BC.InterfaceLib.Repositories;
using System.Windows.Forms;
using BC.InterfaceLib.Maths;
using DordaNia.Maths;
using Utility;

namespace DordaNia
{
    /// <summary>
    /// Set both flags before calling Start, because ThreadName reads them when it names the main
    /// thread and ThreadUpdateRow reads them for every shop.
    /// </summary>
    public class OrderDataCenter : AbsDataCenter
    {
        #region 参数ID
        /// <summary>
        /// These IDs are matched against Sys_ParameterDetail.SysParaID in ThreadUpdateRow; the
        /// fourth ID, "2007", is written there as a literal.
        /// </summary>
        public const string ISAUTOUPDATEORDER = "0782";
        public const string AUTOUPDATEORDERTICK = "0783";
        public const string AUTOUPDATEORDERUSERID = "0787";
        #endregion

        /// <summary>
        /// When true, ThreadUpdateRow asks GetWaitSendStatus for a status per shop, SetUpdateOrders
        /// sends types "0" and "4" down the page-resume path, and UpdateOrders copies it to the
        /// repository.
        /// </summary>
        private bool _setOrderStatusWaitSend = false;

        public bool SetOrderStatusWaitSend
        {
            get { return _setOrderStatusWaitSend; }
            set { _setOrderStatusWaitSend = value; }
        }
        private bool _downdByPayOrderByDate;

        /// <summary>
        /// When true, a shop is downloaded only if its parameter 2007 holds a valid increasing date
        /// range and its online type is "0" or "5".
        /// </summary>
        public bool downdByPayOrderByDate
        {
            get { return _downdByPayOrderByDate; }
            set { _downdByPayOrderByDate = value; }
        }

        private string _OnlineTypeFilter;

        /// <summary>
        /// Used unchanged as the filter expression for DataTable.Select over the shop table in
        /// UpdateRow.
        /// </summary>
        public string OnlineTypeFilter
        {
            get { return _OnlineTypeFilter; }
            set { _OnlineTypeFilter = value; }
        }


        /// <summary>
        /// The one long-running loop thread; the constructor creates it unstarted and Start starts
        /// it.
        /// </summary>
        private Thread _main = null;
        public OrderDataCenter(string onlinetypeFilter)
        {
            OnlineTypeFilter = onlinetypeFilter;
            SetOrderStatusWaitSend = false;
            Name = "同步订单线程";
            Type = 1;
            _main = new Thread(Rund);


        }


        /// <summary>
        /// Example: with both flags true the result is Name + "订单状态:WaitSend" + ",指定付款日期订单"; with
        /// both false it is just Name.
        /// </summary>
        string ThreadName()
        {
            string ret = "";
            if (SetOrderStatusWaitSend)
                ret = Name + "订单状态:WaitSend";
            else
            {
                ret = Name;
            }

            if (downdByPayOrderByDate)
            {
                ret += ",指定付款日期订单";
            }
            return ret;
        }
        public override void Start(ref DataCenterPara IsRund)
        {
            _IsRund = IsRund;
            try
            {
                // Thread.Name can only be set once, so a second Start call throws here; the
                // exception is swallowed so the rest of Start still runs.
                _main.Name = ThreadName();
            }
            catch (Exception)
            {
            }

            _IsRund = IsRund;
            // Only an unstarted thread is started, so repeated calls don't throw
            // ThreadStateException; once Stop has aborted the thread, Start no longer restarts it.
            if (_main.ThreadState == ThreadState.Unstarted) _main.Start();
        }

        /// <summary>
        /// Types "0" and "5" map to a named status, most listed types map to "1", "25" maps to "4"
        /// and "23" maps to an empty string; any unlisted type gets null, so its download runs with
        /// no status.
        /// </summary>
        string GetWaitSendStatus(string onlinetype)
        {
            switch (onlinetype)
            {
                case "5":
                case "0":
                    return "WAIT_SELLER_SEND_GOODS";
                case "1":
                    return "1";
                case "4":
                    return "1";
                case "2":
                    return "1";
                case "9":
                    return "1";
                case "6":
                    return "1";
                case "8":
                    return "1";
                case "13": //量子恒道
                    return "1";
                case "17":   //淘宝C店
                    return "1";
                case "21":
                    return "1";
                case "23":
                    return ""; // 1688没
                case "25":
                    return "4"; //聚美实际是4
                default:
                    return null;
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside the '...' literals of the SQL built in
        /// this class, e.g. O'Hara becomes O''Hara; null is returned as is.
        /// </summary>
        private static string SqlText(string value)
        {
            if (value == null)
                return value;
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Shop and session data are refreshed first; a failure there is only logged, so the pass
        /// goes on with whatever shop rows the procedure returns.
        /// </summary>
        void UpdateRow()
        {
            try
            {
                // 全局更新店铺
                // 全局更新从SessionKey再AccessToken
                Service1.UpdateDbInfo(false);
                FrmBCApi.AbsAPI.UpdateSessionsStatic();
            }
            catch (Exception ex)
            {
                Loger.WriteLog(ex);
            }

            DataTable dt = FacPUB.Wordbook.ExecutQuery("EXECUTE spBC_OrderDataCenterUpdateRowGetShops");
            DataRow[] rows = dt.Select(OnlineTypeFilter);

            if (rows == null || rows.Count() == 0)
            {
                Loger.WriteQueueLog("没有可同步订单的店铺！");
                // With no matching shops the main loop pauses ten minutes before the next pass.
                Thread.Sleep(TimeSpan.FromMinutes(10));
            }
            else
            {
                Loger.WriteQueueLog(OnlineTypeFilter + "订单线程获取到店铺行数：" + rows.Length.ToString());
                int threadCount = 4;
                // Example: 10 rows give ceil(10/4)=3 rows per slice, i.e. slices of 3, 3, 3 and 1;
                // 2 rows give 1 per slice, so the last two slices are empty and skipped, starting
                // only two threads.
                int perThreadCount = (int)Math.Ceiling((float)rows.Count() / (float)threadCount);
                List<Thread> ths = new List<Thread>();
                for (var i = 0; i < threadCount; i++)
                {
                    List<DataRow> shop = rows.Skip(i * perThreadCount).Take(perThreadCount).ToList();
                    if (shop.Count == 0)
                        continue;

                    // Each worker receives its slice as the thread argument. Exceptions only have
                    // their stack trace logged, so one failing slice ends just its own remaining
                    // shops and never blocks the join below.
                    Thread th = new Thread(
                    delegate (object e)
                    {
                        try
                        {
                            List<DataRow> context = e as List<DataRow>;
                            ThreadUpdateRow(context);
                            context.Clear();
                            context = null;
                        }
                        catch (Exception ex)
                        {
                            Loger.WriteQueueLog(ex.StackTrace);
                        }
                    });
                    // Workers reuse the main thread's name, so log lines from every slice carry
                    // the same thread name.
                    th.Name = Thread.CurrentThread.Name;
                    ths.Add(th);
                    th.Start(shop);
                }

                // Joining every worker keeps the next pass of Rund from starting until all slices
                // are done, so passes of this instance never overlap.
                foreach (Thread th in ths)
                {
                    th.Join();
                }
                ths.Clear();
                ths = null;

            }
        }

        /// <summary>
        /// Works through its slice one shop at a time; every continue below in the outer loop skips
        /// only the current shop.
        /// </summary>
        void ThreadUpdateRow(List<DataRow> shop)
        {
            // Shops whose OnlineType is not in this list are skipped at the Contains check below,
            // after the DBA check.
            string[] enableOnlineType = new string[] {
                "0",//淘宝
                "5",//天猫
                "1",//拍拍
                "2",//网购
                "4",//淘宝开放平台
                "6",//AmazonShop
                "9",//1688
                "8",
                "18",//京东WOP分销
                "14",
                "17",//C店
                "19",//Skype
                "20",//Dangdang
                "21",//淘宝同时供销
                "22",//拍拍关联
                "23",//1688采购
                "25",//聚美优品
                "26" //亚马逊
            };
            // Declared outside the shop loop, so a shop without a valid parameter 2007 keeps the
            // values left by an earlier shop in the slice. Only stopDownd, which is reset per
            // shop, marks the range as set for the current shop.
            DateTime startDateTime = DateTime.Now;
            DateTime endDateTime = DateTime.Now;

            foreach (DataRow row in shop)
            {
                // Set to true only when parameter 2007 holds a valid increasing range; it is
                // passed on as the flag that the pay-date range is set.
                bool stopDownd = false;

                var shopName = row.Field<string>("ShopName");
                System.Console.WriteLine(shopName);

                // During the DBA window each remaining shop is skipped after a half-second pause,
                // so the whole slice drains without downloading.
                if (IsDbaActive())
                {
                    Console.WriteLine("dba时间！！！");
                    Thread.Sleep(500);
                    continue;
                }

                var onlineType = row["OnlineType"].ToString();
                string CompanyID = row.Field<string>("CompanyID");
                string sellCode = row.Field<string>("SellCode");
                string shopID = row.Field<string>("ShopID");
                string status = null;
                List<string> amazonStatus = null;
                // Outside wait-send mode status stays null and amazonStatus stays null for every
                // type.
                if (SetOrderStatusWaitSend)
                {
                    status = GetWaitSendStatus(onlineType);
                    if (onlineType == "26")
                    {
                        // Type "26" downloads through DownLoad_Amazon, which gets this fixed
                        // status list.
                        amazonStatus = new List<string>() { "Unshipped", "PartiallyShipped" };
                    }
                }
                string systemUserID = "";
                string systemUserCode = "";


                // Defaults used when the parameter rows are missing: auto-update off and a tick of
                // 10.
                string autoUpdate = "0";
                string ticks = "10";

                if (!enableOnlineType.Contains(onlineType))
                {
                    continue;
                }

                // One query fetches all four parameter rows for the shop's company; shops of the
                // same company repeat it.
                String sql =
                    "SELECT  p.SysParaName,  p.CompanyID,p.SysParaID,p.SysParaCode,p.SysParaValue FROM         Sys_ParameterDetail AS p\r\n                                    WHERE     (SysParaID IN ('"
                    + ISAUTOUPDATEORDER + "', '" + AUTOUPDATEORDERTICK + "','" + AUTOUPDATEORDERUSERID +
                    "','2007'))\r\n" +
                    "                                    and p.CompanyID='" + SqlText(CompanyID) + "'";
                DataTable dtp = Wordbook.ExecutQuery(sql);
                // A company with no rows for these IDs is skipped entirely, without a log line in
                // BC_Log.
                if (dtp == null || dtp.Rows.Count == 0)
                {
                    Console.WriteLine("公司ID:" + CompanyID + ";" + shopName + "，该店铺没有查找到相应的参数配置！");
                    Loger.WriteQueueLog("公司ID:" + CompanyID + ";" + shopName + "，该店铺没有查找到相应的参数配置！");
                    continue;
                }

                // Each ID is handled on its own row, so row order does not matter; every continue
                // inside this loop moves to the next parameter row, not to the next shop.
                foreach (DataRow dr in dtp.Rows)
                {
                    string id = dr.Field<string>("SysParaID");
                    string code = dr.Field<string>("SysParaCode");
                    string value = dr["SysParaValue"].ToString();


                    if (id == ISAUTOUPDATEORDER)
                    {
                        autoUpdate = value;

                    }
                    else if (id == AUTOUPDATEORDERTICK)
                    {
                        ticks = value;
                    }
                    else if (id == AUTOUPDATEORDERUSERID)
                    {
                        systemUserID = value;
                        // A blank operator leaves systemUserID empty, and the check after this
                        // loop then rejects the shop.
                        if (string.IsNullOrWhiteSpace(systemUserID))
                        {
                            continue;
                        }
                        else
                        {
                            // Loads the operator's UserCode, which is passed on as SystemUserCode.
                            sql = @"select u.UserID,u.UserCode from Sys_User u
                                    where u.UserID = '" + SqlText(systemUserID) + @"'";
                            var dtuser = Wordbook.ExecutQuery(sql);

                            if (dtuser == null || dtuser.Rows.Count == 0)
                            {
                                // An operator with no user row counts as not configured, so the
                                // shop is rejected later.
                                systemUserID = "";
                                continue;
                            }
                            else
                            {
                                systemUserCode = dtuser.Rows[0]["UserCode"].ToString();
                            }
                        }

                    }

                    // Expected format is two dates separated by ';'. Any other count, an
                    // unparsable part or a start not before the end leaves stopDownd false.
                    if (id == "2007")
                    {

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            var dates = value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            if (dates.Length == 2)
                            {
                                // If the first date parses and the second fails, TryParse leaves
                                // endDateTime at DateTime.MinValue, but stopDownd stays false.
                                if (DateTime.TryParse(dates[0], out startDateTime) &&
                                    DateTime.TryParse(dates[1], out endDateTime))
                                {
                                    if (startDateTime < endDateTime)
                                    {
                                        stopDownd = true;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                continue;
                            }


                        }
                        else
                        {
                            continue;
                        }
                    }
                }




                // In pay-date mode, shops without a valid range and shops of types other than "0"
                // and "5" are skipped.
                if (downdByPayOrderByDate)
                {
                    if (!stopDownd)
                    {
                        Console.WriteLine("公司ID:" + CompanyID + ";" + shopName + "配置指定付款日期下载失败，不下载指定付款日期的订单。");
                        continue;
                    }

                    var pass = new string[] { "0", "5" };
                    if (!pass.Contains(onlineType))
                    {
                        Console.WriteLine("公司ID:" + CompanyID + ";" + shopName + "不是淘宝平台，跳过指定付款日期下载");
                        continue;
                    }

                }

                // Download runs only when an existing operator is configured and the auto-update
                // value is anything other than "0".
                if (String.IsNullOrWhiteSpace(systemUserID))
                {
                    Console.WriteLine("公司ID:" + CompanyID + ";" + shopName + "没有配置电商自动同步订单默认操作员！");
                }
                else if (autoUpdate == "0")
                {
                    Console.WriteLine("公司ID:" + CompanyID + ";" + shopName + "系统没有开启自动同步订单！");
                }
                else
                {
                    // int.Parse throws on a non-numeric tick. The exception reaches the worker
                    // delegate's catch and abandons the rest of that slice. The number itself only
                    // appears in the log message.
                    int num = int.Parse(ticks);
                    if (num < 0) num = 10;
                    SetUpdateOrders(CompanyID, onlineType, status, "CN", sellCode, shopID, shopName,
                        systemUserID, systemUserCode, this.downdByPayOrderByDate, startDateTime, endDateTime, stopDownd, amazonStatus);

                    // Success is logged whenever SetUpdateOrders returns without throwing,
                    // including when UpdateOrders skipped the work for the DBA window.
                    WriteBCLog(CompanyID, sellCode, shopID, true);
                    Loger.WriteQueueLog("公司ID:" + CompanyID + ";" + shopName + "下次更新会在大约" + num +
                                        "分钟后!");
                    AbsDataCenter.WriteEndQueueLog();
                }
            }
        }

        /// <summary>
        ///写BC.Log日志，用于客户反馈一些问题
        /// </summary>
        /// <param name="nick"></param>
        /// <param name="shopID"></param>
        private static void WriteBCLog(string companyid, string nick, string shopID, bool IsAotuo)
        {
            // All errors are swallowed, so a failed log insert never affects the download.
            try
            {
                String sql = @" declare @Nick nvarchar(500),@ShopID varchar(20),@CompanyID varchar(20), @Type int,@Msg nvarchar(3000)
 select @CompanyID='{0}',@Type={1},@Nick=N'{2}',@ShopID='{3}',@Msg=N'{4}'
 
 declare @now datetime =getdate(); 
INSERT INTO [BC_Log]
           ([BC_Log_LogID]
           ,[Nick]
           ,[ShopID]
           ,[CompanyID]
           ,[ModifyDTM]
           ,[Type]
           ,[Msg]
           ,[IsAotuo])
     VALUES
           (NEWID()
           ,@Nick
           ,@ShopID
           ,@CompanyID
           ,GETDATE ()
           ,@Type
           ,@Msg
            ,{5})
		      
 
";
                // Placeholders: {0} company, {1} type 1, {2} nick (ThreadUpdateRow passes SellCode
                // here), {3} shop ID, {4} message, {5} 1 or 0 from IsAotuo.
                Wordbook.ExecutSql(String.Format(sql, SqlText(companyid), "1", SqlText(nick), SqlText(shopID), "订单下载success", (IsAotuo ? 1 : 0).ToString()));
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Hours per download window from parameter BC036; the default is 24, and values of 0 or
        /// less or above 480 fall back to 24. A non-numeric value makes int.Parse throw.
        /// </summary>
        private static int InintOrderSplitHours(string companyID)
        {
            int def = 24;
            String sql = "SELECT  p.SysParaValue FROM         Sys_ParameterDetail AS p\r\n                                    WHERE     (SysParaCode IN ('BC036'))\r\n                                    and p.CompanyID='" +
                         SqlText(companyID) + "'";
            DataTable dtp = Wordbook.ExecutQuery(sql);
            if (dtp == null || dtp.Rows.Count == 0)
                return def;
            def = int.Parse(dtp.Rows[0][0].ToString());
            if (def <= 0)
            {
                def = 24;
            }
            if (def > 480)
            {
                def = 24;
            }
            return def;
        }

        /// <summary>
        /// Days to look back from parameter BC016; the default is 15, and values of 0 or less
        /// become 1. A non-numeric value makes float.Parse throw.
        /// </summary>
        private static float InintOrderParas(string companyID)
        {
            float def = 15;
            String sql = "SELECT  p.SysParaValue FROM         Sys_ParameterDetail AS p\r\n                                    WHERE     (SysParaCode IN ('BC016'))\r\n                                    and p.CompanyID='" +
                         SqlText(companyID) + "'";
            DataTable dtp = Wordbook.ExecutQuery(sql);
            if (dtp == null || dtp.Rows.Count == 0)
                return def;
            def = float.Parse(dtp.Rows[0][0].ToString());
            if (def <= 0)
            {
                def = 1;
            }
            return def;
        }

        /// <summary>
        /// 同步订单
        /// </summary>
        /// <param name="companyID">公司ID</param>
        /// <param name="OnlineType">平台类型</param>
        /// <param name="status">订单状态(目前只用于淘宝同步打标为需要发货状态)</param>
        /// <param name="SystemLanguage">系统语言</param>
        /// <param name="nick">淘宝旺旺ID</param>
        /// <param name="ShopID">店铺电商记录表ID</param>
        /// <param name="ShopName">淘宝旺旺ID</param>
        /// <param name="SystemUserID">系统账号ID</param>
        /// <param name="SystemUserCode">系统账户号</param>
        /// <param name="downdByPayOrder">是否下载的订单为付款订单</param>
        /// <param name="downdByPayOrderS">付款订单下载开始时间</param>
        /// <param name="downdByPayOrderE">付款订单下载结束时间</param>
        /// <param name="IsSetdowndByPayOrderByDate">是否指定时间</param>
        public void SetUpdateOrders(string CompanyID, string OnlineType, string status,
            string SystemLanguage, string nick, string ShopID, string ShopName,
                    string SystemUserID, string SystemUserCode,
            bool downdByPayOrder,
            DateTime downdByPayOrderS,
            DateTime downdByPayOrderE,
            bool IsSetdowndByPayOrderByDate, List<string> amazonStatus = null)
        {
            // In wait-send mode types "0" and "4" take the single-window page-resume path;
            // amazonStatus is not passed on that path.
            if (SetOrderStatusWaitSend&& OnlineType=="0")
            {
                SetUpdateOrdersForTaoBao(CompanyID, OnlineType, status, SystemLanguage, nick, ShopID, ShopName, SystemUserID, SystemUserCode, downdByPayOrder, downdByPayOrderS, downdByPayOrderE, IsSetdowndByPayOrderByDate);
            }

            else if (SetOrderStatusWaitSend&& OnlineType=="4")
            {
                SetUpdateOrdersForTaoBao(CompanyID, OnlineType, status, SystemLanguage, nick, ShopID, ShopName, SystemUserID, SystemUserCode, downdByPayOrder, downdByPayOrderS, downdByPayOrderE, IsSetdowndByPayOrderByDate);
            }
            else
            {
                // SplitHours is local, so worker threads downloading shops of companies with
                // different BC036 values at once each keep their own.
                float days = InintOrderParas(CompanyID); //默认下载订单时间
                                                         //系统设置
                int SplitHours = InintOrderSplitHours(CompanyID); //根据设置的分批次下载
                // In pay-date mode the walk ends at the configured end date; otherwise it ends
                // now.
                var endTime = DateTime.Now;
                if (IsSetdowndByPayOrderByDate)
                {
                    if (downdByPayOrder)
                    {
                        endTime = downdByPayOrderE;
                    }
                }
                var startTime = endTime.Subtract(TimeSpan.FromDays(days));
                // Example: 15 days with 24-hour windows gives ceil(360/24)=15 windows. 1.5 days
                // gives ceil(36/24)=2 windows, which cover 48 hours, more than the configured
                // days.
                var idx = Math.Ceiling((days * 24 / SplitHours));
                for (var i = 1; i <= idx; i++)
                {
                    startTime = endTime.Subtract(TimeSpan.FromHours(SplitHours));
                    Loger.WriteQueueLog(ShopName + "正在下载:" + startTime.ToString() + "-" + endTime.ToString());
                    UpdateOrders(CompanyID, OnlineType, status, SystemLanguage, nick, ShopID, ShopName,
                        SystemUserID, SystemUserCode, startTime, endTime, downdByPayOrder, downdByPayOrderS,
                        downdByPayOrderE, null, amazonStatus);
                    // The next window ends where this one started, so windows are contiguous, do
                    // not overlap and go newest first.
                    endTime = startTime;
                }
            }

        }
        private void SetUpdateOrdersForTaoBao(string CompanyID, string OnlineType, string status,
            string SystemLanguage, string nick, string ShopID, string ShopName,
                    string SystemUserID, string SystemUserCode,
            bool downdByPayOrder,
            DateTime downdByPayOrderS,
            DateTime downdByPayOrderE,
            bool IsSetdowndByPayOrder)
        {
            // Default window is the last 23 hours at page index 1. In pay-date mode it is the 23
            // hours before the configured end; otherwise GetLastPageInfo may replace all three
            // values.
            var endTime = DateTime.Now;
            var startTime = endTime.Subtract(TimeSpan.FromHours(23));
            int? index = 1;
            if (IsSetdowndByPayOrder &&
                   downdByPayOrder)
            {
                endTime = downdByPayOrderE;
                startTime = endTime.Subtract(TimeSpan.FromHours(23));
            }
            else
            {
                GetLastPageInfo(CompanyID, OnlineType, status, ShopID, ref endTime, ref startTime, ref index);
            }


            Loger.WriteQueueLog("正在下载:" + startTime.ToString() + "-" + endTime.ToString());
            UpdateOrders(CompanyID, OnlineType, status, SystemLanguage, nick, ShopID, ShopName,
                SystemUserID, SystemUserCode, startTime, endTime, downdByPayOrder, downdByPayOrderS,
                downdByPayOrderE, index);
        }

        /// <summary>
        /// Reads the last recorded download for this shop and status. If pages remain, it resumes
        /// that same window at the recorded page; otherwise it starts a new window just before the
        /// last end time. On error it logs and keeps the caller's values.
        /// </summary>
        private static void GetLastPageInfo(string CompanyID, string OnlineType, string status, string ShopID, ref DateTime DateTimeEnd, ref DateTime DateTimeStart, ref int? index)
        {

            String sql = "execute spBC_GetSalDowndInfo '{0}','{1}','{2}','{3}' ";


            sql = String.Format(sql
                , SqlText(CompanyID), SqlText(ShopID), SqlText(OnlineType), SqlText(status));
            DataTable dt = null;
            try
            {


                dt = Wordbook.ExecutQuery(sql);
                if (dt != null && dt.Rows.Count > 0)
                {
                    var dr = dt.Rows[0];
                    int MaxPageIndex = Convert.ToInt32(dr["MaxPageIndex"]);
                    int MinPageIndex = Convert.ToInt32(dr["MinPageIndex"]);
                    int SpanSeconds = Convert.ToInt32(dr["SpanSeconds"]);
                    int TotalCount = Convert.ToInt32(dr["TotalCount"]);
                    int PageSize = Convert.ToInt32(dr["PageSize"]);

                    // Example: TotalCount 250 with PageSize 100 gives 3 pages; a MaxPageIndex of 2
                    // is below that, so the old window is reused from page 2.
                    double totalPageIndex = Math.Ceiling((float)TotalCount / (float)PageSize);
                    if (MaxPageIndex < totalPageIndex)
                    {
                        index = MaxPageIndex;
                        DateTimeStart = Convert.ToDateTime(dr["StartDTM"]);
                        DateTimeEnd = Convert.ToDateTime(dr["EndDTM"]);
                    }
                    else
                    {
                        DateTime dt1 = Convert.ToDateTime(dr["EndDTM"]);

                        // Stepping back SpanSeconds from the last end makes the new window overlap
                        // the previous one. If that start is 24 hours or more behind the current
                        // end, the end is capped at start plus 24 hours; index keeps its value.
                        dt1 = dt1.Subtract(TimeSpan.FromSeconds(SpanSeconds));
                        if (DateTimeEnd.Subtract(dt1).TotalHours >= 24)
                        {
                            DateTimeEnd = dt1.Add(TimeSpan.FromHours(24));
                        }
                        DateTimeStart = dt1;
                    }
                }


            }
            catch (Exception ex)
            {
                Loger.WriteLog(ex);

            }

        }

        #region 订单分页
        /// <summary>
        /// 订单分页查询
        /// </summary>
        /// <param name="CompanyID">公司ID</param>
        /// <param name="OnlineType">平台类型</param>
        /// <param name="status">订单状态(目前只用于淘宝同步打标为需要发货状态)</param>
        /// <param name="SystemLanguage">系统语言</param>
        /// <param name="nick">淘宝旺旺ID</param>
        /// <param name="ShopID">店铺电商记录表ID</param>
        /// <param name="ShopName">淘宝旺旺ID</param>
        /// <param name="SystemUserID">系统账号ID</param>
        /// <param name="SystemUserCode">系统账户号</param>
        /// <param name="s">开始时间</param>
        /// <param name="e">结束时间</param>
        /// <param name="downdByPayOrder">是否下载的订单为付款订单</param>
        /// <param name="downdByPayOrderS">付款订单下载开始时间</param>
        /// <param name="downdByPayOrderE">付款订单下载结束时间</param>
        public void UpdateOrders(string CompanyID, string OnlineType, string status, string SystemLanguage, string nick, string ShopID,
            string ShopName, string SystemUserID,
            string SystemUserCode, DateTime s, DateTime e, bool downdByPayOrder, DateTime downdByPayOrderS, DateTime downdByPayOrderE, int? index = null, List<string> amazonStatus = null)
        {
            // During the DBA window this returns without downloading, and SetUpdateOrders still
            // goes on to its remaining windows.
            if (IsDbaActive())
            {
                Console.WriteLine("dba时间！！！");
                return;
            }
            // Strips quotes from the status before it is stored on the repository as both remote
            // and local trade status.
            if (status != null) status = status.Replace("'", string.Empty);
            // A new repository with a fresh CurrentID is built for every window. Index is set only
            // when a value is given; otherwise it keeps the repository's own default.
            BcDbHelper db = FrmBC.ErpDB.ErpAllInOneHelper.Instance();

            OrderRepositories repo = new OrderRepositories(CompanyID, db, new DalCalculate(CompanyID, db));
            repo.downdByPayOrder = downdByPayOrder;
            repo.downdByPayOrderS = downdByPayOrderS;
            repo.downdByPayOrderE = downdByPayOrderE;
            repo.IsWindowsService = true;
            repo.OnlineType = OnlineType;
            repo.SystemLanguage = SystemLanguage;
            repo.RemoveTradeTid = new List<string>();
            repo.CallBack = this.JobCallBackHandle;
            repo.CallBackException = this.CallBackException;
            repo.CurrentPage = 0;
            repo.DateTimeEnd = e;
            repo.DateTimeStart = s;
            repo.Nick = nick;
            repo.Owner = null;
            repo.Pages = 0;
            repo.TradeStatus = status;
            repo.ShopID = ShopID;
            repo.ShopName = ShopName;
            repo.TradeStatusLocal = status;
            repo.CompanyID = CompanyID;
            repo.SystemUserID = SystemUserID;
            repo.SystemUserCode = SystemUserCode;
            repo.JobConfirmCallBack = null;
            repo.ShowChangedStateCallBack = null;

            repo.SetSellTypeByAPI(3);
            repo.OnlineDowndWaitSendOrder = SetOrderStatusWaitSend;
            repo.CurrentID = Guid.NewGuid();
            if (index != null)
            {
                repo.Index = index.Value;
            }

            if (OnlineType == "26")//亚马逊
            {
                repo.AmazonTradeStatusNet = amazonStatus;
                repo.DownLoad_Amazon();
            }
            else
            {
                repo.DownLoad();
            }
        }
        #endregion
        /// <summary>
        /// Clears the shared run flag, then aborts the main thread. Worker threads that are already
        /// running their slices are not aborted here.
        /// </summary>
        public override void Stop()
        {
            _IsRund.IsRund = false;
            _main.Abort();

        }
        /// <summary>
        /// Each pass stamps LastModify, waits out the DBA window and otherwise runs UpdateRow. Any
        /// exception is logged and followed by a one-second pause, and the loop goes on while the
        /// shared flag stays true.
        /// </summary>
        public override void Rund()
        {
            Console.WriteLine("订单下载线程已经启动！");

            while (_IsRund.IsRund)
            {
                try
                {
                    LastModify = DateTime.Now;//加载到缓存中的Lastmodify，最新一次下载的时间
                    if (IsDbaActive())
                    {
                        Thread.Sleep(500);
                        continue;
                    }

                    UpdateRow();
                    Thread.Sleep(500);

                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    Loger.WriteLog(ex);
                    Loger.WriteQueueLog(ex.Message);
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
