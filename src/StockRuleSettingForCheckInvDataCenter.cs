/*
 * Runs a background loop that, for each company whose settings allow it and whose interval has
 * passed, asks the database for sales orders that need a warehouse. It checks each order's size
 * totals against the inventory of the warehouses its rule lists, and assigns the first warehouse
 * that covers every size. When no warehouse covers an order and company parameter BC064 is "1",
 * the order may be split instead. FillOrder allocates stock per warehouse, the warehouse with the
 * largest fully coverable quantity is picked, and SplitOrder hands left and right rows to
 * spBC_SplitOrder. Either way, PostEditBillAndSaveLog writes the order row, its size totals and
 * the gathered inventory through spBC_SetStockRuleSettingComit, with flag always set from whether
 * msg is non-blank.
 */
#region 命名空间
using System;
using System.Linq;
using System.Data;
using System.Collections.Generic;
using System.Threading;
using FacPUB;
using DordaNia.Models;
using BC.InterfaceLib.Repositories;
#endregion

namespace DordaNia
{
    /// <summary>
    /// A data center that runs its work on its own background thread between Start and Stop; its
    /// static members are also reachable without the loop through RundStockRuleSetting.
    /// </summary>
    public class StockRuleSettingForCheckInvDataCenter : AbsDataCenter
    {
        /// <summary>
        /// Thread running Rund; Start creates it, and Stop needs a prior Start because it aborts
        /// and clears this reference.
        /// </summary>
        Thread _main = null;

        /// <summary>
        /// Per-company time of the last run, keyed by company id, read and written only by the loop
        /// thread.
        /// </summary>
        Dictionary<string, DateTime> LastModifys = new Dictionary<string, DateTime>();

        public StockRuleSettingForCheckInvDataCenter()
        {
            this.Name = "自动分仓,按默认发货仓规则设置仓，并能根据差异数量拆分订单。";
            // The value is left as given; only the base class interprets it.
            Type = 8;
        }

        public override void Start(ref DataCenterPara IsRund)
        {
            // The thread is a background thread, so it does not keep the process alive on its own.
            _main = new Thread(Rund);
            _main.IsBackground = true;
            // The shared DataCenterPara is stored before the thread starts, so the loop sees it on
            // its first check of IsRund.
            this._IsRund = IsRund;
            _main.Start();
        }

        public override void Stop()
        {
            _main.Abort();
            _main = null;
        }

        public override void Rund()
        {
            Console.WriteLine(Name + "已经启动！");

            // The loop ends only when the shared flag is cleared; every exception inside a pass is
            // caught below, so one bad pass does not stop the thread.
            while (_IsRund.IsRund)
            {
                const string sql = "execute spBC_StockRuleSettingForCheckInvPara ";

                try
                {
                    Service1.UpdateDbInfo(false);

                    // Each returned row gives a company id, an IsRun switch and a MINUTE interval.
                    var dtCompanys = FacPUB.Wordbook.ExecutQuery(sql);

                    if (dtCompanys == null || dtCompanys.Rows.Count == 0)
                    {
                        // With no companies the loop waits a minute before asking again instead of
                        // the usual five seconds.
                        Thread.Sleep(TimeSpan.FromSeconds(60)); continue;
                    }

                    foreach (DataRow r in dtCompanys.Rows)
                    {
                        var CompanyID = r["companyid"].ToString();

                        DateTime lastModify;
                        // A company seen for the first time takes the inherited LastModify as its
                        // baseline, so its first run waits until MINUTE minutes have passed since
                        // that time.
                        if (!LastModifys.ContainsKey(CompanyID))
                        {
                            lastModify = LastModify;
                            LastModifys.Add(CompanyID, lastModify);
                        }
                        else
                        {
                            lastModify = LastModifys[CompanyID];
                        }

                        var IsRun = Convert.ToBoolean(r["IsRun"]);

                        // Disabled companies still get a baseline entry above, but are skipped
                        // before any time check.
                        if (!IsRun)
                            continue;

                        int minute = Convert.ToInt32(r["MINUTE"]);

                        // Example: MINUTE 10, last run 9:00; at 9:05 the company is skipped, and
                        // at 9:10 it runs and 9:10 becomes the new baseline.
                        if ((DateTime.Now - lastModify).TotalMinutes >= minute)
                        {
                            lastModify = DateTime.Now;
                            // The timestamp is stored before the DBA check and the run, so a pass
                            // skipped by that check or one that throws still uses up the interval.
                            LastModifys[CompanyID] = lastModify;
                        }
                        else
                        {
                            continue;
                        }

                        // Work is skipped for this company while IsDbaActive reports true.
                        if (IsDbaActive())
                            continue;

                        try
                        {
                            // No bill number filter is given, so every pending order the procedure
                            // returns for the company is handled; errors are logged per company so
                            // the rest still run.
                            UpdateRow(CompanyID, null, "stockruleforcheckinv");
                        }
                        catch (Exception ex)
                        {
                            Loger.WriteLog(ex);
                        }
                    }

                    // The log clean-up and its pause run once a pass, not once per company.
                    try
                    {
                        //晚上三点删除 销售订单日志  
                        if (DateTime.Now.Hour == 3)
                        {
                            // Because of the ten-minute pause, this clean-up repeats roughly every
                            // ten minutes for as long as the clock hour is 3.
                            Wordbook.ExecutSql("execute spBC_LogClearSalStockRule");
                            Thread.Sleep(TimeSpan.FromMinutes(10));
                        }
                    }
                    catch (Exception ex)
                    {
                        Loger.WriteLog(ex);
                    }



                    // Short pause between passes; the per-company MINUTE check decides what
                    // actually runs.
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    Loger.WriteLog(ex);
                    Loger.WriteQueueLog(ex.Message);
                    // After an unexpected failure the loop waits one second and tries again.
                    Thread.Sleep(1000);
                }
            }
        }

        private static string SqlEscape(object value)
        {
            // Doubles single quotes so the value can sit inside a '...' SQL literal; a null value
            // becomes an empty string.
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Builds statements that create and fill a #BillNoFilter temp table from the filter's
        /// companyid and billno columns; a null or empty filter yields an empty list, so no temp
        /// table is created.
        /// </summary>
        private static List<string> GetInsertSql(DataTable filter)
        {
            if (filter == null || filter.Rows.Count == 0)
                return new List<string>();
            var updatesql = @"CREATE TABLE #BillNoFilter(companyid VARCHAR(20),billno VARCHAR(40));";

            var list = new List<string>();
            list.Add(updatesql);

            foreach (DataRow r in filter.Rows)
            {
                var insertsql = @" INSERT INTO #BillNoFilter ( companyid, billno ) VALUES  ( '{0}','{1}') ";
                insertsql = string.Format(insertsql, SqlEscape(r["companyid"]), SqlEscape(r["billno"]));
                list.Add(insertsql);
            }
            return list;
        }

        internal static void RundStockRuleSettingForAudit(string onlineTypeFilter)
        {
            // Same run as RundStockRuleSetting, with "audit" passed as the source value to the
            // order query.
            RundStockRuleSetting(onlineTypeFilter, "audit");
        }

        /// <summary>
        /// Runs UpdateRow once for every company that has at least one allowed and checked stock
        /// rule, with the given row filter and source value.
        /// </summary>
        public static void RundStockRuleSetting(string onlineTypeFilter, string sourceInv)
        {
            try
            {
                Service1.UpdateDbInfo(false);

                var sql = @"SELECT DISTINCT g.companyid FROM BC_Bas_StockRuleSetting g WITH(NOLOCK)
                            WHERE g.allowused = 1  AND g.CheckState = 1";

                var dtCompanys = FacPUB.Wordbook.ExecutQuery(sql);

                foreach (DataRow r in dtCompanys.Rows)
                {
                    // UpdateRow catches its own errors, so the catch below mainly covers the
                    // company query itself.
                    UpdateRow(r["companyid"].ToString(), null, sourceInv, onlineTypeFilter);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                Loger.WriteLog(e);
                Loger.WriteQueueLog(e.Message);
            }
        }

        /// <summary>
        /// 按仓更新仓库仓
        /// </summary>
        /// <param name="CompanyID"></param>
        public static void UpdateRow(string CompanyID, DataTable filter, string sourceInv, string onlineTypeFilter = "")
        {
            // Fetches the orders for one company, decides a warehouse or split for each, and saves
            // each order's result separately.
            try
            {
                var sql = @" EXECUTE spBC_SetSalOrderStockIDByAreaForCheckInv '{0}','{1}'  ";

                var importsql = GetInsertSql(filter);

                // The procedure receives the company id and source value as quoted literals, with
                // any filter temp table statements passed along first.
                using (var ds = PUBEspecial.PostImportData(importsql, string.Format(sql, SqlEscape(CompanyID), SqlEscape(sourceInv))))
                {
                    // The first result table holds the orders and the second the candidate
                    // warehouses per rule and sequence; without both there is nothing to do.
                    if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) { return; }
                    var dtorder = ds.Tables[0];
                    if (ds.Tables.Count < 2)
                        return;
                    var dtStocks = ds.Tables[1];
                    // An empty filter string makes DataTable.Select return every order row, so the
                    // default runs all orders.
                    foreach (var dr in dtorder.Select(onlineTypeFilter))
                    {
                        try
                        {
                            var StocksInv = new Dictionary<string, DataTable>();
                            DataTable sizessum = null;
                            var errormsg = "";
                            var companyid = dr["companyid"].ToString();
                            var billno = dr["billno"].ToString();

                            var ruleid = dr["ruleid"].ToString();

                            var sequence = dr["sequence"].ToString();


                            // Candidate warehouses are the stock rows whose ruleid and sequence
                            // match this order's.
                            var currentstockids = dtStocks.Select(string.Format("ruleid='{0}' and sequence='{1}'", ruleid, sequence));

                            if (currentstockids == null || currentstockids.Length == 0)
                            {
                                errormsg = "该订单找不到相关的仓库列表！";
                                // No candidate warehouse means no inventory check; the order is
                                // still saved below with this message and flag true.
                                dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                                dr["msg"] = errormsg;
                            }
                            else
                            {
                                // Fills StocksInv with per-warehouse inventory and sizessum with
                                // the order's size totals, and sets stockid, flag and msg on dr.
                                errormsg = CheckBillInvByStocks(ruleid, dtorder, dr, errormsg, companyid, billno, currentstockids, StocksInv, ref sizessum);
                            }

                            // Inventory is saved whenever any warehouse returned stock; the order is
                            // saved in any case, even when assignment failed, so the result and
                            // message on dr are always recorded.
                            DataTable invTable = null;
                            if (StocksInv != null && StocksInv.Count > 0)
                            {
                                // The merged table takes the schema of the first warehouse's
                                // inventory table; each row keeps its StockID column, so rows from
                                // different warehouses stay distinguishable.
                                invTable = StocksInv.FirstOrDefault().Value.Clone();
                                foreach (var dtvalue in StocksInv)
                                {
                                    foreach (DataRow drtemp in dtvalue.Value.Rows)
                                    {
                                        invTable.ImportRow(drtemp);
                                    }
                                }
                            }
                            PostEditBillAndSaveLog(dtorder, dr, sizessum, invTable);
                        }
                        catch (Exception exx)
                        {
                            // A failure on one order is logged and the loop moves on to the next
                            // order.
                            Loger.WriteLog(exx);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Loger.WriteLog(e);
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Returns the final message for the order; an empty result means a warehouse was assigned,
        /// either directly or to the split part.
        /// </summary>
        private static string CheckBillInvByStocks(string ruleid, DataTable editbillno, DataRow dr, string errormsg, string companyid, string billno, DataRow[] currentstocks, Dictionary<string, DataTable> StocksInv,
            ref DataTable sizessum)
        {
            #region 按仓库存检查，有部份仓提示不足，就拆单，拆不了直接取消分仓；
            DataTable details = null;
            DataTable sizess = null;
            // 循环所有仓，检查库存是否满足订单，满足就分仓结把仓结果返回；如果不满则返回不满足结果
            if (!checkOrderFullInv(ruleid, editbillno, dr, ref errormsg, companyid, billno, currentstocks, StocksInv, ref details, ref sizessum, ref sizess, out bool candsplit))
            {
                // checkOrderFullInv returns true only when every warehouse was checked and none
                // covered the order; any other outcome (a warehouse was assigned, or the check
                // stopped on an error) ends here without splitting.
                return errormsg;
            }

            #region 拆分订单
            //该功能变成可选，默认不拆
            bool cansplit = true;
            object value = "";
            try
            {
                // BC064 is the company's switch for splitting; a failed read records the message
                // and the order stays unsplit.
                value = FacPUB.Wordbook.ExecuteScalar<object>(string.Format("SELECT d.SysParaValue FROM dbo.Sys_ParameterDetail d WHERE d.CompanyID='{0}' AND d.SysParaCode='BC064'", SqlEscape(companyid)));
            }
            catch (Exception ex)
            {
                errormsg += ex.Message;
                dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                dr["msg"] = errormsg;
                return errormsg;
            }
            // Any value other than "1", including a missing row, leaves splitting off.
            cansplit = Convert.ToString(value) == "1";

            if (!cansplit)
            {
                return errormsg;
            }

            var sourcetype = dr["SourceType"].ToString();
            // Source types 1 and 4 are treated as merged orders and never split.
            if (new[] { "1", "4" }.Contains(sourcetype))
            {
                errormsg = ("合并的订单，不能拆单！");
                dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                dr["msg"] = errormsg;
                return errormsg;
            }

            // candsplit is false when the check stopped on a procedure message or missing size
            // data.
            if (!candsplit)
            {
                errormsg += "不符合拆单条件！";
                dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                dr["msg"] = errormsg;
                return errormsg;
            }

            // Every candidate warehouse must have contributed an inventory table; the message ends
            // with both counts, for example "3:2".
            if (currentstocks.Length != StocksInv.Count)
            {
                errormsg += ("部份仓取不到库存，不符合拆单条件！" + currentstocks.Length + ":" + StocksInv.Count);
                dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                dr["msg"] = errormsg;
                return errormsg;
            }

            if (details == null || details.Rows.Count == 0)
            {
                errormsg += ("没有明细，不能拆分！");
                dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                dr["msg"] = errormsg;
                return errormsg;
            }

            // A split needs at least two detail lines, since one line cannot be divided between
            // two orders.
            if (details.Rows.Count == 1)
            {
                errormsg += ("明细只有一行，不能拆分！");
                dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                dr["msg"] = errormsg;
                return errormsg;
            }

            // Produces one entry per size per warehouse, with SendQty being what that warehouse
            // can supply.
            var fillOrder = FillOrder(details, sizess, StocksInv);

            // Totals ordered and coverable quantity per warehouse and order line (sequence).
            var newlist = from x in fillOrder
                          group x by new
                          {
                              x.StockID,
                              x.Sequence
                          } into x1
                          select new InvQuery
                          {
                              StockID = x1.Key.StockID,
                              Sequence = x1.Key.Sequence,
                              BillQty = x1.Sum(e => e.BillQty),
                              InvQty = x1.Sum(e => e.InvQty),
                              SendQty = x1.Sum(e => e.SendQty)
                          };

            // Keeps only lines a warehouse covers in full. Because each size's SendQty is at most
            // its ordered quantity, equal totals mean every size of the line is covered.
            var maxsendqty = from c in newlist
                             where c.SendQty > 0 && c.SendQty == c.BillQty
                             group c by new { c.StockID } into x2
                             select new StockQuery
                             {
                                 StockID = x2.Key.StockID,
                                 Rows = x2.ToList(),
                                 BillQty = x2.Sum(x => x.BillQty),
                                 SendQty = x2.Sum(x => x.SendQty)
                             };


            // Picks the warehouse covering the most quantity in full lines. Example: W1 fully
            // covers lines of 3 and 2 (total 5) and W2 one line of 4, so W1 is chosen.
            var firstStock = maxsendqty.OrderByDescending(e => e.SendQty).FirstOrDefault();
            if (firstStock == null)
            {
                errormsg += "所有仓都没有库存了,或因为子单不能再拆原因，不能拆分！";
                dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                dr["msg"] = errormsg;
                return errormsg;
            }
            var newbillno = string.Empty;
            var splitmsg = string.Empty;
            // Success is judged by whether a new bill number came back, not by the returned flag.
            var splitresult = SplitOrder(ruleid, companyid, firstStock, fillOrder, details, sizess, ref splitmsg, ref newbillno);

            if (!string.IsNullOrWhiteSpace(newbillno))
            {
                // On success the order row is pointed at the chosen warehouse and its message
                // cleared; the split-off part is handled by spBC_SplitOrder.
                dr["stockid"] = firstStock.StockID;
                errormsg = string.Empty;
                dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                dr["msg"] = errormsg;
            }
            else
            {
                errormsg += splitmsg;
                dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                dr["msg"] = errormsg;
            }
            return errormsg;


            #endregion
            #endregion
        }

        /// <summary>
        /// 把订单内容按库存来填充，记录相应数量
        /// </summary>
        /// <param name="order"></param>
        /// <param name="sizes"></param>
        /// <param name="StocksInv"></param>
        /// <returns></returns>
        private static List<SizeQuery> FillOrder(DataTable order, DataTable sizes, Dictionary<string, DataTable> StocksInv)
        {
            List<SizeQuery> retlist = new List<SizeQuery>();

            // Each warehouse gets a fresh copy of all order sizes, so allocations in one warehouse
            // never reduce another's.
            foreach (var dtvalue in StocksInv)
            {
                List<SizeQuery> tempOrderSize = sizes.AsEnumerable().Select(c => new SizeQuery
                {
                    CompanyID = c["CompanyID"].ToString(),
                    BillNo = c["BillNo"].ToString(),
                    BillQty = Convert.ToInt32(c["Qty"]),
                    MaterialID = c["MaterialID"].ToString(),
                    Sequence = c["Sequence"].ToString(),
                    SizeID = c["SizeID"].ToString(),
                    StockID = dtvalue.Key
                }).ToList();

                foreach (DataRow drtemp in dtvalue.Value.Rows)
                {
                    var materialid = drtemp["materialid"].ToString();
                    var sizeid = drtemp["sizeid"].ToString();
                    var invqty = Convert.ToInt32(drtemp["qty"]);
                    // Non-positive inventory rows are skipped, leaving SendQty at its default for
                    // those sizes.
                    if (invqty <= 0)//没有库存，跳过
                        continue;

                    // Several order lines with the same material and size share one inventory row:
                    // with stock 4 and lines of 3 and 2, the first gets 3 and the second gets 1.
                    var cursizes = tempOrderSize.Where(e => e.MaterialID == materialid && e.SizeID == sizeid);

                    foreach (var s in cursizes)
                    {
                        s.SendQty = getsendqty(s.BillQty, invqty);
                        invqty -= s.SendQty;
                    }

                }

                retlist.AddRange(tempOrderSize);

            }



            return retlist;
        }

        /// <summary>
        /// Divides the chosen warehouse's size entries into a part that warehouse can ship (left)
        /// and the rest (right), writes both as temp-table inserts and asks spBC_SplitOrder to
        /// split the bill; newbillno receives the new bill number, if any.
        /// </summary>
        private static bool SplitOrder(string ruleid, string companyid, StockQuery maxsendqty, List<SizeQuery> fillOrder, DataTable details, DataTable sizes, ref string errormsg, ref string newbillno)
        {
            var split = true;
            List<SizeQuery> rightOrderSize = new List<SizeQuery>();
            List<DetailQuery> rightOrderDetail = new List<DetailQuery>();
            List<SizeQuery> leftOrderSize = new List<SizeQuery>();
            List<DetailQuery> leftOrderDetail = new List<DetailQuery>();

            #region 分离过来的数据
            foreach (var f in fillOrder)
            {
                // Only entries of the chosen warehouse are divided; entries of other warehouses
                // are ignored.
                if (f.StockID != maxsendqty.StockID)
                {
                    continue;
                }

                //使用存在有效的仓记录，且发货数量大于0，且等于订单数量；不在左边返回，直接放右边。
                if (maxsendqty.Rows.Where(e => e.Sequence == f.Sequence).Count() > 0 && f.SendQty > 0 && f.SendQty == f.BillQty)
                {
                    leftOrderSize.Add(f);
                }
                else
                {
                    rightOrderSize.Add(f);
                }

            }
            #endregion

            #region 检查分完是否有数据
            // If nothing is left over there is nothing to split off; this returns true with no new
            // bill number, so the caller records this message.
            if (rightOrderSize.Count == 0)
            {
                errormsg = "没有可拆分的明细。";
                return split;
            }

            if (leftOrderSize.Count == 0)
            {
                errormsg = "来源单没有数据！拆分不了！";
                return split = false;
            }
            #endregion

            #region 取左右单数据
            // Evaluated lazily; each detail's SendQty is the chosen warehouse's total SendQty for
            // that line's sequence.
            var orderQuery =
                from c in details.AsEnumerable()
                select new DetailQuery
                {
                    CompanyID = c["CompanyID"].ToString(),
                    BillNo = c["BillNo"].ToString(),
                    BillQty = Convert.ToInt32(c["Qty"]),
                    MaterialCode = c["MaterialCode"].ToString(),
                    MaterialID = c["MaterialID"].ToString(),
                    MaterialShortName = c["MaterialShortName"].ToString(),
                    Sequence = c["Sequence"].ToString(),
                    StockID = maxsendqty.StockID,
                    SendQty = fillOrder.Where(e => e.StockID == maxsendqty.StockID && e.Sequence == c["Sequence"].ToString()).Sum(e => e.SendQty)
                };

            //取到左单的明细行
            var leftSequence = leftOrderSize.Select(c => c.Sequence).Distinct().ToArray();
            // A detail line goes to the left order when any of its sizes is in the left size list,
            // and to the right order likewise, so one line can appear on both sides.
            leftOrderDetail.AddRange(orderQuery.Where(c => leftSequence.Contains(c.Sequence)));

            //取到右单的明细行
            var splitSequence = rightOrderSize.Select(c => c.Sequence).Distinct().ToArray();
            rightOrderDetail.AddRange(orderQuery.Where(c => splitSequence.Contains(c.Sequence)));

            var leftOrderTable = GetInsertOrderSql(leftOrderDetail, "#TempLeftOrder");
            var rightOrderTable = GetInsertOrderSql(rightOrderDetail, "#TempRightOrder");

            var leftSizeTable = GetInsertSizeSql(leftOrderSize, "#TempLeftSize");
            var rightSizeTable = GetInsertSizeSql(rightOrderSize, "#TempRightSize");

            #endregion

            try
            {
                // Placeholders: {0} company id, {1} the insert batch as a string literal, {2} rule
                // id. The user id comes from parameter BC011, and a log entry with the rule id is
                // written only when a new bill number is returned.
                string sql = @" 
            declare @ruleid varchar(40)='{2}'
            declare @RetVal INT;
            declare @CompanyID VARCHAR(10)='{0}';
            declare @Sql VARCHAR(MAX)='{1}'
            declare @UserID VARCHAR(20)
            SELECT @UserID = d.SysParaValue FROM dbo.Sys_ParameterDetail d WHERE d.CompanyID=@CompanyID AND d.SysParaCode='BC011' 
            declare @FormLang NVARCHAR(30)='CN'
            declare  @RetBillNo VARCHAR(40)=''
            declare @ischeck int=0
            execute spBC_SplitOrder @RetVal out,@CompanyID,@Sql,@UserID,@FormLang,@ischeck,@RetBillNo out 
            if(@RetBillNo>'')
            begin
            declare @msg nvarchar(max)='';
            set @msg='库存不足自动拆单！规则内码:'+@ruleid;
            execute spBC_WriteOrderLog @CompanyID,@UserID,@RetBillNo,@msg,0
            end

            select @RetVal as RetVal,@RetBillNo as RetBillNo 
";

                // The four groups are joined without a separator between groups; each insert
                // starts with a space, so the statements still stay apart.
                var addsql = string.Join("\r\n", leftOrderTable.ToArray()) + string.Join("\r\n", rightOrderTable.ToArray()) + string.Join("\r\n", leftSizeTable.ToArray()) + string.Join("\r\n", rightSizeTable.ToArray());

                // Values were escaped once inside each insert; the whole batch is escaped again
                // because it is itself embedded as the @Sql string literal.
                var execsql = string.Format(sql, SqlEscape(companyid), addsql.Replace("'", "''"), SqlEscape(ruleid));

                var importsql = new List<string>();
                var dr = PUBEspecial.PostImportData(importsql, execsql);

                var dt = dr.Tables[0];
                if (dt != null && dt.Rows.Count > 0)
                {
                    // An empty new bill number means no split happened, and RetVal is kept as the
                    // message.
                    newbillno = dt.Rows[0]["RetBillNo"].ToString();
                    if (string.IsNullOrWhiteSpace(newbillno))
                    {
                        errormsg = dt.Rows[0]["RetVal"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // A database failure reports false along with the exception message.
                split = false; errormsg = ex.Message;
            }
            return split;
        }

        /// <summary>
        /// Builds one INSERT ... SELECT per detail into the given temp table, writing the ordered
        /// quantity as Qty; null text fields become empty strings.
        /// </summary>
        private static List<string> GetInsertOrderSql(List<DetailQuery> list, string tablename = "#TempLeftOrder")
        {
            List<string> sqlList = new List<string>();

            var insertSqlTemplate = " Insert into " + tablename + "(CompanyID, BillNo, Sequence, MaterialID, MaterialCode, MaterialShortName,Qty) Select '{0}','{1}','{2}','{3}','{4}','{5}','{6}' ";

            foreach (var order in list)
            {
                var orderRecord = string.Format(insertSqlTemplate, SqlEscape(order.CompanyID), SqlEscape(order.BillNo), SqlEscape(order.Sequence), (order.MaterialID ?? "").Replace("'", "''"), (order.MaterialCode ?? "").Replace("'", "''"), (order.MaterialShortName ?? "").Replace("'", "''"), order.BillQty);
                sqlList.Add(orderRecord);
            }
            return sqlList;
        }

        /// <summary>
        /// Builds one INSERT ... SELECT per size entry into the given temp table, using each
        /// entry's ordered quantity.
        /// </summary>
        private static List<string> GetInsertSizeSql(List<SizeQuery> list, string tablename = "#TempRightSize")
        {
            List<string> sqlList = new List<string>();

            var insertSqlTemplate = " Insert into " + tablename + "(CompanyID, BillNo, Sequence, MaterialID, SizeID, Qty) Select '{0}','{1}','{2}','{3}','{4}','{5}' ";

            foreach (var size in list)
            {
                var orderRecord = string.Format(insertSqlTemplate, SqlEscape(size.CompanyID), SqlEscape(size.BillNo), SqlEscape(size.Sequence), (size.MaterialID ?? "").Replace("'", "''"), SqlEscape(size.SizeID), size.BillQty);
                sqlList.Add(orderRecord);
            }
            return sqlList;
        }

        /// <summary>
        /// Quantity a warehouse can send for one size: the smaller of order and stock, never below
        /// zero. Examples: (5, 3) gives 3; (5, -2) gives 0.
        /// </summary>
        private static int getsendqty(int orderqty, int invqty)
        {
            int sendqty = Math.Min(orderqty, invqty);
            if (sendqty <= 0)
                sendqty = 0;
            return sendqty;
        }

        /// <summary>
        /// Checks the order against each candidate warehouse in turn and assigns the first one
        /// whose inventory covers every size total. Returns true only when all warehouses were
        /// checked and none covered the order; errors and early stops return false. Also fills inv,
        /// details, sizessums and sizes.
        /// </summary>
        private static bool checkOrderFullInv(string ruleid, DataTable editbillno, DataRow dr, ref string errormsg, string companyid,
            string billno, DataRow[] currentstocks, Dictionary<string, DataTable> inv, ref DataTable details,
            ref DataTable sizessums, ref DataTable sizes, out bool candsplit)
        {
            candsplit = true;
            bool haserror = false;

            // All candidate warehouses go to the check procedure in one call as a comma list, for
            // example "01,02", and the results are then filtered per warehouse.
            string stockid = string.Join(",", currentstocks.Select(row => row["stockid"].ToString()));
            string checksql = string.Format("execute spBC_StockRuleCheckInv '{0}','{1}','{2}'", SqlEscape(companyid), SqlEscape(billno), SqlEscape(stockid));
            DataSet checkresult = null;

            try
            {
                checkresult = Wordbook.ExecutQueryForDS(checksql);
            }
            catch (Exception ex)
            {
                Loger.WriteLog(ex);
                errormsg = ex.Message + " stockrulesettingcenter.updaterow.exe checksql " + checksql;
                dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                dr["msg"] = errormsg;
                candsplit = false;
                // haserror is still false here, so the caller will not attempt a split after a
                // failed check query.
                return haserror;
            }

            //校验库存
            foreach (var stock in currentstocks)
            {
                // Reset for each warehouse, so the value returned after the loop reflects the last
                // warehouse checked.
                haserror = false;
                var stockid2 = stock["stockid"].ToString();

                DataTable errortable = null;
                // sizessums and sizes are cleared before each lookup so values from an earlier
                // warehouse never carry over when the result lacks those tables.
                sizessums = null;
                DataTable invTemp = null;
                sizes = null;
                GetCheckResult(checkresult, ref errortable, ref details, ref sizessums, ref sizes, ref invTemp, stockid2);

                // Makes sure every stored inventory table carries a StockID column set to its
                // warehouse.
                if (invTemp != null && !invTemp.Columns.Contains("StockID"))
                {
                    invTemp.Columns.Add("StockID", typeof(string));
                    foreach (DataRow tempRow in invTemp.Rows)
                    {
                        tempRow["StockID"] = stockid2;
                    }
                }

                // A warehouse is recorded only when it returned an inventory table (even an empty
                // one); GetCheckResult withholds it when the warehouse has an error message.
                if (invTemp != null && !inv.ContainsKey(stockid2))
                {
                    inv.Add(stockid2, invTemp);
                }

                // A message from the procedure ends the whole check and rules out splitting; the
                // return value stays false.
                if (errortable != null && errortable.Rows.Count > 0 && !string.IsNullOrWhiteSpace(errortable.Rows[0]["RetMessage"].ToString()))
                {
                    errormsg = errortable.Rows[0]["RetMessage"].ToString().Trim();
                    dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                    dr["msg"] = errormsg;
                    candsplit = false;
                    break;
                }

                if (sizessums == null || sizessums.Rows.Count == 0)
                {
                    errormsg = "该订单不存在尺码明细数据，请检查订单尺码对应是否有异常！";
                    dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                    dr["msg"] = errormsg;
                    candsplit = false;
                    break;
                }

                // A warehouse with no inventory rows is marked failing and the next warehouse is
                // tried.
                if (invTemp == null || invTemp.Rows.Count == 0)
                {
                    errormsg = "查不到库存！";
                    dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                    dr["msg"] = errormsg;
                    haserror = true;
                    continue;
                }
                // Each size total must be covered by the first matching inventory row. Example:
                // total 5 with stock 3 fails as insufficient, and the next warehouse is tried.
                foreach (DataRow drowsize in sizessums.Rows)
                {
                    var materialid = drowsize["MaterialID"].ToString();
                    var sizeid = drowsize["SizeID"].ToString();
                    var qty = Convert.ToInt32(drowsize["Qty"]);
                    var rows = invTemp.Select(string.Format("MaterialID='{0}' and SizeID='{1}'", SqlEscape(materialid), SqlEscape(sizeid)));
                    if (rows == null || rows.Length == 0)
                    {
                        haserror = true;
                        errormsg = "没有库存记录！";
                        dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                        dr["msg"] = errormsg;
                        break;
                    }
                    var row1 = rows[0];
                    var invqty = Convert.ToInt32(row1["Qty"]);
                    if (qty > invqty)
                    {
                        haserror = true;
                        errormsg = "库存不足！";
                        dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                        dr["msg"] = errormsg;
                        break;
                    }
                }
                if (haserror)
                {
                    continue;
                }
                // The first warehouse in candidate order that passes every size is assigned and
                // the message cleared.
                dr["stockid"] = stockid2;
                errormsg = string.Empty;
                dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                dr["msg"] = errormsg;
                return haserror;//false
            }
            // Reached when the candidate list is empty, after a break, or after every warehouse
            // failed; only the last case returns true.
            return haserror;
        }

        /// <summary>
        /// 提交订单分仓结果，并保存尺码明细与库存信息
        /// </summary>
        /// <param name="editbillno"></param>
        /// <param name="dr"></param>
        /// <param name="billTable"></param>
        /// <param name="invTable"></param>
        private static void PostEditBillAndSaveLog(DataTable editbillno, DataRow dr, DataTable billTable,
            DataTable invTable)
        {
            // Cloning and importing gives a one-row table with the same schema and the row's
            // current values, including any updated stockid, flag and msg.
            var table = editbillno.Clone();
            table.ImportRow(dr);
            List<string> sqls = null;
            if (table != null)
            {
                // Columns outside these ten names get a ReadOnly extended property; the
                // #editbillno temp table created below has only these ten columns.
                string[] names = { "companyid", "billno", "stockid", "oldstockid", "billstockid", "flag", "msg", "ruleid", "sequence", "sourcetype" };
                foreach (DataColumn col in table.Columns)
                {
                    if (!names.Contains(col.ColumnName.ToLower()))
                    {
                        if (!col.ExtendedProperties.ContainsKey("ReadOnly"))
                        {
                            col.ExtendedProperties.Add("ReadOnly", true);
                        }
                    }
                }
                // The clone is never null, so sqls is always set here and the Insert below cannot
                // meet a null list.
                sqls = AutoReSetStockResponse.GetAllRowSaveSql("#editbillno", table);
            }

            List<string> stocksqls = null;
            if (billTable != null)
            {
                // billTable is the order's size totals from the check; it is null when the order
                // had no candidate warehouse.
                stocksqls = AutoReSetStockResponse.GetAllRowSaveSql("#billSize", billTable);
            }

            List<string> invsqls = null;
            if (invTable != null)
            {
                invsqls = AutoReSetStockResponse.GetAllRowSaveSql("#invinfo", invTable);
            }

            var sql = @" 
CREATE TABLE #editbillno(companyid VARCHAR(10),billno VARCHAR(40),StockID VARCHAR(20),OldStockID VARCHAR(20),BillStockID varchar(20),flag BIT DEFAULT(0),msg NVARCHAR(MAX),RuleID varchar(20),sequence varchar(5),SourceType varchar(20)) 
CREATE TABLE #billSize( BillNo VARCHAR(40),MaterialID VARCHAR(20),SizeID VARCHAR(20),  Qty  NUMERIC(24,6))
CREATE TABLE #invinfo(MaterialID VARCHAR(20),SizeID VARCHAR(20),Qty NUMERIC(24,6),StockID varchar(40)) 
";
            // The CREATE statements go first so all three temp tables exist before any rows are
            // inserted.
            sqls.Insert(0, sql);
            if (stocksqls != null)
            {
                sqls.AddRange(stocksqls);
            }
            if (invsqls != null)
            {
                sqls.AddRange(invsqls);
            }

            // The size and inventory tables stay empty when their inputs were null; the commit
            // procedure runs in every case.
            var ds = PUBEspecial.PostImportData(sqls, " execute spBC_SetStockRuleSettingComit ");
        }

        /// <summary>
        /// 分析检查指令的返回结果
        /// </summary>
        /// <param name="checkresult"></param>
        /// <param name="errortable"></param>
        /// <param name="details"></param>
        /// <param name="sizessums"></param>
        /// <param name="sizes"></param>
        /// <param name="invTable"></param>
        private static void GetCheckResult(DataSet checkresult, ref DataTable errortable, ref DataTable details, ref DataTable sizessums, ref DataTable sizes,
            ref DataTable invTable, string stockid)
        {
            // The same DataSet is read once per warehouse by checkOrderFullInv, so any change made
            // here must be undone before the next call.
            foreach (DataTable dt in checkresult.Tables)
            {
                if (dt.Columns.Contains("RetMessage"))
                {
                    errortable = dt.Clone();
                    // Only rows of the requested warehouse are copied; the error table keeps the
                    // source schema even when no row matches.
                    foreach (DataRow dr in dt.Select("StockID = '" + stockid + "'"))
                    {
                        errortable.ImportRow(dr);
                    }

                    // The table just before the RetMessage table is taken as inventory; if the
                    // RetMessage table comes first, no inventory is returned.
                    var index = checkresult.Tables.IndexOf(dt);
                    if (!((index - 1) < 0))
                    {
                        invTable = checkresult.Tables[index - 1].Clone();
                        foreach (DataRow dr in checkresult.Tables[index - 1].Select("StockID = '" + stockid + "'"))
                        {
                            invTable.ImportRow(dr);
                        }
                    }
                }
                else if (dt.Columns.Contains("#sizessum"))
                {
                    // Marker column names identify the size total, detail and size tables. The
                    // marker is removed so the copy holds only data columns, then added back so
                    // the next warehouse's call still recognises the table.
                    dt.Columns.Remove("#sizessum");
                    dt.TableName = "#sizessum";
                    sizessums = dt.Copy();
                    dt.Columns.Add("#sizessum");
                }
                else if (dt.Columns.Contains("#details"))
                {
                    dt.TableName = "#details";
                    dt.Columns.Remove("#details");
                    details = dt.Copy();
                    dt.Columns.Add("#details");
                }
                else if (dt.Columns.Contains("#sizes"))
                {
                    dt.TableName = "#sizes";
                    dt.Columns.Remove("#sizes");
                    sizes = dt.Copy();
                    dt.Columns.Add("#sizes");
                }
            }

            // A warehouse with a non-blank error message returns no inventory, so it is not
            // recorded in the caller's inventory dictionary.
            if (errortable != null && errortable.Rows.Count > 0 && !string.IsNullOrWhiteSpace(errortable.Rows[0]["RetMessage"].ToString()))
            {
                invTable = null;
            }
        }
    }
}
