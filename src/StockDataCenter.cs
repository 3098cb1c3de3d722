/*
 * Background inventory sync worker. Start launches Rund on a background thread. Rund loops while
 * the shared DataCenterPara's IsRund is true, waits while IsDbaActive reports true, and otherwise
 * calls UpdateRow, pausing two seconds between passes. UpdateRow reloads database settings, reads
 * candidate shops and keeps those matching OnLineTypeFilter and a fixed list of online types. For
 * each shop it checks the company's auto-sync switch, the plan's time window and plan validity,
 * then runs an InvQtyInstang on this same thread. A failure for one shop is logged and the pass
 * moves on; other failures end the pass, and Rund retries after a second.
 */
using System;
using System.Linq;
using System.Data;
using System.Threading;
using FrmBCApi;
using System.Windows.Forms;

namespace DordaNia
{
    public class StockDataCenter : AbsDataCenter
    {
        #region MyRegion
        private const string USERTYPECODE = "0786";
        private const string ISAUTOSTOCKCODE = "0784";
        private const string AUTOSTOCKTICKCODE = "0785";
        /// <summary>
        /// A DataTable.Select filter expression applied to the shop rows; an empty value selects
        /// every row.
        /// </summary>
        private string _OnLineTypeFilter;

        public string OnLineTypeFilter
        {
            get { return _OnLineTypeFilter; }
            set { _OnLineTypeFilter = value; }
        } 
        #endregion

        Thread _main = null;
        public StockDataCenter(string onLineTypeFilter)
            : base()
        {
            Name = "同步库存线程";
            Type = 0;
            OnLineTypeFilter = onLineTypeFilter;
        }

        public override void Stop()
        {
            // Abort raises ThreadAbortException wherever Rund is, including inside a running
            // InvQtyInstang.Start. Stop expects Start to have run first, because _main is null
            // until then.
            _main.Abort();
            _main = null;
        }

        /// <summary>
        /// 启动当前搜集线程
        /// </summary>
        /// <param name="IsRund"></param>
        public override void Start(ref DataCenterPara IsRund)
        {
            _IsRund = IsRund;
            _main = new Thread(Rund);
            // A background thread does not keep the process alive when the service exits.
            _main.IsBackground = true;
            _main.Start();
        }

        public override void Rund()
        {
            Console.WriteLine("同步库存线程已经启动！");
            while (_IsRund.IsRund)
            {
                try
                {
                    Loger.WriteQueueLog("同步库存作业正在运行中！");
                    LastModify = DateTime.Now;
                    // While the DBA check is true, no sync runs; the loop polls every half second
                    // and still writes its log line each turn.
                    if (IsDbaActive())
                    {
                        Thread.Sleep(500);
                        continue;
                    }

                    this.UpdateRow();

                    Thread.Sleep(TimeSpan.FromSeconds(2));
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    Console.WriteLine(e.StackTrace);
                    Loger.WriteLog(e);
                    Loger.WriteQueueLog(e.Message);
                    // The one-second pause keeps a repeating failure, such as an unreachable
                    // database, from spinning the loop.
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a '...' SQL literal; for example, a'b
        /// becomes a''b. Null stays null, and string.Format then inserts nothing, so the literal
        /// becomes ''.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Failures here are only logged, so a failed timestamp write does not stop the sync that
        /// follows.
        /// </summary>
        private void WriteUpdateTimeToDb(string companyid,string shopid,string billno)
        {
            try
            {
                string sql = " execute  dbo.spBC_WriteUpdateTimeToDb '{0}','{1}','{2}' ";
                FacPUB.Wordbook.ExecutSql(string.Format(sql, SqlQuote(companyid), SqlQuote(shopid), SqlQuote(billno)));
            }
            catch (Exception ex)
            {
                Loger.WriteLog(ex);
            }
        }


        /// <summary>
        /// 同步库存的任务逻辑
        /// </summary>
        private void UpdateRow()
        {
            //自动获取
            Service1.UpdateDbInfo();
            AbsAPI.UpdateSessionsStatic();
            // The database settings were just reloaded by Service1.UpdateDbInfo without the
            // connection test, and this query depends on them.
            string sql = " execute spBC_Inv_UpdateRowShopGet  ";
            DataTable dt = null;
            dt = FacPUB.Wordbook.ExecutQuery(sql);
            // Select parses OnLineTypeFilter as an expression, so a malformed filter throws here;
            // Rund logs it and retries.
            DataRow[] drs = dt.Select(OnLineTypeFilter);
            if (drs == null || drs.Length == 0)
            {
                Loger.WriteQueueLog("没有可用于同步库存的店铺！");
                // This sleep blocks the worker thread, so for ten minutes neither new shops nor a
                // cleared IsRund flag are noticed.
                Thread.Sleep(TimeSpan.FromMinutes(10));
                return;
            }
            Loger.WriteQueueLog(OnLineTypeFilter + "同步库存线程获取到店铺行数：" + drs.Length.ToString());

            // A shop whose OnlineType text is not exactly one of these values is skipped with a
            // console message only.
            string[] LegalOnLineTypes = new string[]{"0","5","1","2","4","6","8","9","13","14","17","18"
                                                      ,"19","21","22","23","25"};
            foreach (var rdr in drs)
            {
                var ShopName = rdr.Field<string>("ShopName");
                Console.WriteLine(ShopName);
                // During DBA time this shop is skipped for the current pass rather than waited
                // for, and each later shop is checked the same way.
                if (IsDbaActive())
                {
                    Console.WriteLine("dba时间！！！");
                    Thread.Sleep(500);
                    continue;
                }
                var InvMode = rdr["InvMode"].ToString();
                var OnlineType = rdr["OnlineType"].ToString();
                var CompanyID = rdr.Field<string>("CompanyID");
                var billno = rdr.Field<string>("billno");
                var ShopID = rdr.Field<string>("ShopID");
                var MatFilter = rdr.Field<string>("MatFilter");
                var InvTimeAction = rdr["InvTimeAction"].ToString();
                var InvEnd = rdr["InvEnd"].ToString();
                var InvBegin = rdr["InvBegin"].ToString();
                // This conversion is outside the try, so a NULL IsInvQtyGroupByStock throws
                // InvalidCastException and ends the whole pass instead of skipping one shop.
                bool IsInvQtyGroupByStock= Convert.ToBoolean(rdr["IsInvQtyGroupByStock"]);

                // These defaults are reset for each shop: a 10-minute interval and auto sync off,
                // unless the company parameters below change them.
                string minute = "10";
                //IsRun：0-全天运行,1-在指定时间段内运行,Interval：同步库存间隔时间（单位：分钟）
                string IsAutoStock = "0";
                string UserType = "0";
                if (!LegalOnLineTypes.Contains(OnlineType))
                {
                    Console.WriteLine("系统暂时不支持[" + ShopName + "]自动同步库存!");
                    continue;
                }

                try
                {
                    //获取店铺的配置
                    string sql2 = @"SELECT  p.SysParaName,  p.CompanyID,p.SysParaID,p.SysParaCode,p.SysParaValue FROM         Sys_ParameterDetail AS p
                                    WHERE     (SysParaID IN ('0782', '0783', '0784', '0785', '0786'))
                                    and p.CompanyID='" + SqlQuote(CompanyID) + "'";
                    DataTable dtshopconfig = FacPUB.Wordbook.ExecutQuery(sql2);
                    if (dtshopconfig == null || dtshopconfig.Rows.Count == 0)
                    {
                        Loger.WriteQueueLog(ShopName + "，该店铺没有查找到相应的参数配置！");
                        continue;
                    }
                    // Only the ISAUTOSTOCKCODE and AUTOSTOCKTICKCODE rows are read; if a code
                    // appears more than once, the last row wins.
                    foreach (DataRow configRow in dtshopconfig.Rows)
                    {
                        string SysParaID = configRow.Field<string>("SysParaID");
                        string SysParaValue = configRow["SysParaValue"].ToString();
                        if (SysParaID == ISAUTOSTOCKCODE) {
                            IsAutoStock = SysParaValue;
                        }
                        else if (SysParaID == AUTOSTOCKTICKCODE) {
                            minute = SysParaValue;
                        }
                    }
                    // A company with no auto-sync parameter keeps the default "0", and the shop is
                    // skipped.
                    if (IsAutoStock == "0")
                    {
                        Loger.WriteQueueLog("系统没有开启自动同步库存！");
                        continue;
                    }
                    // A shop with a plan number takes its interval from the row's Interval column,
                    // overriding the company parameter.
                    if (!string.IsNullOrWhiteSpace(billno))//配置自己的时间间隔
                        minute = rdr["Interval"].ToString();

                    //获取方案对应的店铺信息
                    string sql3 = @" execute spBC_Inv_UpdateRowGetStocks '{0}','{1}','{2}'";

                    DataTable dts = FacPUB.Wordbook.ExecutQuery(string.Format(sql3, SqlQuote(CompanyID), SqlQuote(ShopID), SqlQuote(billno)));
                    // A deferred query over dts, enumerated once by Count and again by ToArray,
                    // both before dts is cleared.
                    var stocks = dts.AsEnumerable().Select(c => c.Field<string>("StockID"));

                    if (stocks.Count() == 0)
                    {
                        Loger.WriteQueueLog("方案：" + billno + "没有仓库信息.店铺是：" + ShopName);
                        continue;
                    }

                    var LastUpdTime = dts.AsEnumerable().Select(g => g.Field<DateTime?>("LastUpdateTime"))
                        .FirstOrDefault();
                    if (LastUpdTime == null)//可能这个店铺没有库存数据！故此在这里的目的是为了避免空异常
                        LastUpdTime = DateTime.MinValue;

                    // A non-numeric interval throws FormatException, which the catch below turns
                    // into a logged skip of this shop. A negative value falls back to 10. The
                    // result is used only in the success log line.
                    int timein = int.Parse(minute);
                    if (timein < 0)
                        timein = 10;

                    //某个方案运行时间必须在配置内
                    if (!string.IsNullOrWhiteSpace(billno) && (InvTimeAction == "1" || InvTimeAction == "2"))
                    {
                        // Time rules apply only to plans. InvTimeAction "1" syncs only inside
                        // InvBegin to InvEnd inclusive, and "2" only outside that range. Example:
                        // with begin 08:00, end 20:00 and the time now 21:30, a "1" plan is
                        // skipped and a "2" plan runs.
                        TimeSpan ts;
                        if (!TimeSpan.TryParse(InvBegin, out ts))
                        {
                            Loger.WriteQueueLog(ShopName + "，该店铺的方案开始时间配置有误！");
                            continue;
                        }
                        TimeSpan ts2;
                        if (!TimeSpan.TryParse(InvEnd, out ts2))
                        {
                            Loger.WriteQueueLog(ShopName + "，该店铺的方案结束时间配置有误！");
                            continue;
                        }

                        // Only the time of day is compared; the date plays no part.
                        var saveTime = DateTime.Now.TimeOfDay;

                        if (InvTimeAction == "1" && !(saveTime >= ts && saveTime <= ts2))
                        {
                            var logstr = new string[] { DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), " ", ShopName
                                 , "，不在指定的时间同，不同步库存！", saveTime.ToString() };

                            Loger.WriteQueueLog(string.Concat(logstr));
                            continue;
                        }
                        if (InvTimeAction == "2" && (saveTime >= ts && saveTime <= ts2))
                        {
                            var logstr = new string[] { DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), " ", ShopName
                                ,"，不在指定的时间同，不同步库存！",saveTime.ToString()};

                            Loger.WriteQueueLog(string.Concat(logstr));

                            continue;
                        }
                    }

                    //方案有效性
                    if (!string.IsNullOrWhiteSpace(billno))
                    {
                        string sql4 = @" execute spBC_CheckProjectCandInv  '{0}','{1}' ";

                        DataTable dtcheck = FacPUB.Wordbook.ExecutQuery(string.Format(sql4, SqlQuote(CompanyID), SqlQuote(billno)));
                        // An empty result counts as valid. Only a first row whose errorcode is not
                        // "0" skips the plan, after logging its errormsg.
                        if (dtcheck != null && dtcheck.Rows.Count > 0)
                        {
                            var msg = dtcheck.Rows[0]["errormsg"].ToString();
                            var msgCode = dtcheck.Rows[0]["errorcode"].ToString();
                            if (msgCode != "0")
                            {
                                Loger.WriteQueueLog(msg);
                                continue;
                            }
                        }
                    }

                    var logstr2 = new string[] { "方案：", billno, "，店铺:", ShopName, "开始执行同步库存。" };
                    Loger.WriteQueueLog(string.Concat(logstr2));

                    // dts has at least one row here, so this takes the first row's InvType. A NULL
                    // InvType would throw and be logged by the catch.
                    UserType = dts.AsEnumerable().Select(c => c.Field<int>("InvType")).FirstOrDefault().ToString();

                    // The update time is written before the sync runs, so it is recorded even if
                    // Start then throws.
                    WriteUpdateTimeToDb(CompanyID, ShopID, billno);
                    InvQtyInstang Instang = new InvQtyInstang()
                    {
                        CompanyID = rdr.Field<string>("CompanyID"),
                        Nick = rdr.Field<string>("SellCode"),
                        ShopID = ShopID,
                        OnlineType = OnlineType,
                        ShopName = ShopName,
                        UserType = UserType,
                        StockIDs = stocks.ToArray(),
                        MatFilter = MatFilter,
                        billno = billno,
                        InvMode = InvMode,
                        IsInvQtyGroupByStock=IsInvQtyGroupByStock
                    };
                    // Start runs this shop's whole sync synchronously, so shops are handled one
                    // after another and a slow shop delays the rest of the pass.
                    Instang.Start(ref _IsRund);
                    var backNext = "";
                    if (!string.IsNullOrWhiteSpace(billno))
                        backNext = @"本次方案号是：" + billno + ",";

                    var suceedStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + ShopName + " " + billno
                   + "下次更新会在大约" + timein + @"分钟后!";

                    Loger.WriteQueueLog(suceedStr);

                    if (dts != null)
                    {
                        // Clearing drops this shop's stock rows before the next shop is read.
                        dts.Clear();
                        dts = null;
                    }
                }
                catch (Exception ex)
                {
                    Loger.WriteLog(ex);
                    Loger.WriteQueueLog(ex.Message);
                    continue;
                }
            }

            if (dt != null)
            {
                // The shop table is emptied only after every selected row has been handled.
                dt.Clear();
                dt = null;
            }

            
        }
    }
}
