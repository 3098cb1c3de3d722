/*
 * Runs a background worker that, for each enabled company whose MINUTE interval has passed, gets
 * order rows with proposed stock ids from spBC_SetSalOrderStockIDByArea. It checks each order's
 * item quantities against the stock returned by spBC_StockRuleCheckInv and sets the row's flag and
 * msg on failure. It then posts that row, with its item and stock tables, through
 * spBC_SetStockRuleSettingComit. Rund keeps per-company last run times and runs a log cleanup
 * during the 3 o'clock hour. The static UpdateRow can also take a table of bill numbers to filter
 * on. GetCheckResult sorts the check tables, and PostEditBillAndSaveLog builds the temp-table
 * script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BC.SDKLog;
using FacPUB;
using System.Data;

namespace DordaNia
{
    public class StockRuleSettingDataCenter : AbsDataCenter
    {
        /// <summary>
        /// The worker thread. It is null until Start and again after Stop.
        /// </summary>
        private Thread _main = null;

        public StockRuleSettingDataCenter()
        {
            Name = "自动分仓";
            Type = (int)BC.InterfaceLib.BCDataCenterTypeEnum.SalForAutoStock;
        }

        /// <summary>
        /// Last run time per companyid, held per instance. A new company is seeded from the base
        /// LastModify.
        /// </summary>
        Dictionary<string, DateTime> LastModifys = new Dictionary<string, DateTime>();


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
            Console.WriteLine(Name + "已经启动！");
            while (_IsRund.IsRund)
            {
                try
                {
                    Service1.UpdateDbInfo(false);

                    string Parastr = "execute spBC_StockRuleSettingPara ";
                    DataTable dtPara = Wordbook.ExecutQuery(Parastr);

                    if (dtPara == null || dtPara.Rows.Count == 0)
                    {
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(60));
                        continue;
                    }

                    foreach (DataRow dr in dtPara.Rows)
                    {

                        string CompanyID = dr["companyid"].ToString();
                        DateTime dtLast;
                        // Seeding happens before the IsRun check, so disabled companies get an
                        // entry too.
                        if (!LastModifys.ContainsKey(CompanyID))
                        {
                            dtLast = LastModify;
                            LastModifys.Add(CompanyID, dtLast);
                        }
                        else
                        {
                            dtLast = LastModifys[CompanyID];
                        }


                        bool IsRun = Convert.ToBoolean(dr["IsRun"]);
                        if (IsRun == false)
                        {
                            continue;
                        }

                        int Minute = Convert.ToInt32(dr["MINUTE"]);

                        // With MINUTE 30 and a last run 45 minutes ago, the company runs now and
                        // is stamped with the current time. At 20 minutes it would be skipped.
                        if (DateTime.Now.Subtract(dtLast).TotalMinutes >= Minute)
                        {
                            dtLast = DateTime.Now;
                            LastModifys[CompanyID] = dtLast;
                        }
                        else
                        {
                            continue;
                        }

                        // Unlike the other checks, this skip has no pause. The company just
                        // stamped waits its next interval.
                        if (IsDbaActive())
                        {
                            continue;
                        }
                        /*100204,10020403,分配仓库通知拣货*/


                        try
                        {
                            // A null filter means no bill number temp table is sent. The
                            // "stockrule" tag is passed as the procedure's second argument.
                            UpdateRow(CompanyID, null, "stockrule");
                        }
                        catch (Exception ex)
                        {
                            Loger.WriteLog(ex);
                        }
                    }

                    try
                    {
                        DateTime nowTime = DateTime.Now;
                        // The cleanup and its ten-minute sleep run once a pass, after every
                        // company, not once per company.
                        if (nowTime.Hour == 3)
                        {
                            Wordbook.ExecutSql("execute spBC_LogClearSalStockRule");
                            System.Threading.Thread.Sleep(TimeSpan.FromMinutes(10));
                        }
                    }
                    catch (Exception ex)
                    {

                        Loger.WriteLog(ex);
                    }

                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
                }
                catch (Exception exec)
                {
                    Console.WriteLine(exec.Message);
                    Console.WriteLine(exec.StackTrace);
                    Loger.WriteLog(exec);
                    Loger.WriteQueueLog(exec.Message);

                    // A failure outside the per-company handling is logged and the loop retries
                    // after one second.
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }
        /// <summary>
        /// Builds a CREATE for #BillNoFilter followed by one INSERT per filter row, with quotes
        /// doubled. Two rows give three statements. A null or empty table gives an empty list, so
        /// no temp table is created.
        /// </summary>
        private static List<string> GetInsertSql(DataTable filter)
        {
            if (filter == null || filter.Rows.Count == 0) return new List<string>();

            string inSql = "CREATE TABLE #BillNoFilter(companyid VARCHAR(20),billno VARCHAR(40));";
            List<string> list = new List<string>();
            list.Add(inSql);
            string strSql;
            foreach (DataRow dr in filter.Rows)
            {
                strSql = " INSERT INTO #BillNoFilter ( companyid, billno ) VALUES  ( '{0}','{1}') ";
                strSql = string.Format(strSql, dr["companyid"].ToString().Replace("'", "''"), dr["billno"].ToString().Replace("'", "''"));
                list.Add(strSql);
            }

            return list;
        }
        /// <summary>
        /// Only the first returned table is used. Its rows are both the orders to check and the
        /// rows that get edited and posted. Every row that does not throw is posted once, either
        /// with its flag and msg set or, when all items are covered, with them as returned.
        /// </summary>
        public static void UpdateRow(string CompanyID, DataTable filter, string sourceInv)
        {
            try
            {
                /*100202,10020201,开始自动分仓*/

                string excSql = " EXECUTE spBC_SetSalOrderStockIDByArea '{0}','{1}'  ";
                List<string> insertSql = GetInsertSql(filter);
                // The filter statements are passed along with the procedure call. CompanyID and
                // sourceInv get their quotes doubled, and null becomes an empty string.
                using (DataSet ds = PUBEspecial.PostImportData(insertSql, string.Format(excSql, (CompanyID ?? string.Empty).Replace("'", "''"), (sourceInv ?? string.Empty).Replace("'", "''"))))
                {
                    if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count==0) { return; }
                    //取的表头需要操作的数据
                    DataTable edits = ds.Tables[0];

                    foreach (DataRow dr in edits.Rows)
                    {
                        DataTable errortable = null;
                        DataTable billTable = null;
                        DataTable invTable = null;
                        try
                        {
                            string companyid = dr["companyid"].ToString();
                            string billno = dr["billno"].ToString();
                            string stockid = dr["stockid"].ToString();
                            string oldsotockid = dr["oldstockid"].ToString();
                            string errormsg = "";
                            // The stock check uses the row's proposed stockid, not oldstockid.
                            string sql = string.Format("execute spBC_StockRuleCheckInv '{0}','{1}','{2}'", companyid.Replace("'", "''"), billno.Replace("'", "''"), stockid.Replace("'", "''"));

                            DataSet checkresult = null;
                            try
                            {
                                checkresult = Wordbook.ExecutQueryForDS(sql);
                            }
                            catch (Exception ex)
                            {
                                Loger.WriteLog(ex);
                                errormsg = ex.Message + " stockrulesettingcenter.updaterow.exe checksql " + sql;
                                // flag becomes true because the message is never blank. The goto
                                // posts the row with null item and stock tables.
                                dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                                dr["msg"] = errormsg;
                                goto endop;
                            }



                            GetCheckResult(checkresult, ref errortable, ref billTable, ref invTable);



                            // The first matching case decides the message: a non-blank RetMessage,
                            // then a missing item table, then missing stock.
                            if (errortable != null && errortable.Rows.Count > 0 && !string.IsNullOrWhiteSpace(errortable.Rows[0]["RetMessage"].ToString()))
                            {
                                errormsg = errortable.Rows[0]["RetMessage"].ToString().Trim();
                                dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                                dr["msg"] = errormsg;
                            }
                            else if (billTable == null || billTable.Rows.Count == 0)
                            {
                                errormsg = "该订单不存在！";
                                dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                                dr["msg"] = errormsg;
                            }
                            else if (invTable == null || invTable.Rows.Count == 0)
                            {
                                errormsg = "查不到库存！";
                                dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                                dr["msg"] = errormsg;
                            }
                            else
                            {
                                // Every item line must be covered. The first uncovered line sets
                                // the message and stops the loop, and if all are covered, flag and
                                // msg stay as returned. For example, qty 5 against stock 3 fails,
                                // while 3 against 3 passes.
                                foreach (DataRow drbillSize in billTable.Rows)
                                {
                                    string materialid = drbillSize["MaterialID"].ToString();
                                    string sizeid = drbillSize["SizeID"].ToString();
                                    // Convert.ToInt32 rounds to the nearest integer and breaks
                                    // ties toward even, so a quantity of 2.5 is compared as 2.
                                    int qty = Convert.ToInt32(drbillSize["Qty"]);
                                    // Quotes in MaterialID and SizeID are doubled so the filter
                                    // stays valid.
                                    var rInv = invTable.Select(string.Format("MaterialID='{0}' and SizeID='{1}'", materialid.Replace("'", "''"), sizeid.Replace("'", "''")));
                                    if (rInv == null || rInv.Length == 0)
                                    {
                                        errormsg = "没有库存记录！";
                                        dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                                        dr["msg"] = errormsg;
                                        break;
                                    }
                                    // When several stock rows match, only the first one is
                                    // compared.
                                    var invrow = rInv[0];
                                    int invqty = Convert.ToInt32(invrow["Qty"]);
                                    if (qty > invqty)
                                    {
                                        errormsg = "库存不足！";
                                        dr["flag"] = !string.IsNullOrWhiteSpace(errormsg);
                                        dr["msg"] = errormsg;
                                        break;
                                    }
                                }


                            }
                        // This is reached both by the goto and by falling through, so each order
                        // row is posted exactly once.
                        endop:
                            PostEditBillAndSaveLog(edits, dr, billTable, invTable);

                        }

                        catch (Exception execepr)
                        {
                            Loger.WriteLog(execepr);
                        }

                    }
                }

            }
            catch (Exception exec)
            {
                Loger.WriteLog(exec);
                Console.WriteLine(exec.Message);
            }
        }
        /// <summary>
        /// 编辑订单并保存日志
        /// </summary>
        /// <param name="editbillno"></param>
        private static void PostEditBillAndSaveLog(DataTable editbillno, DataRow dr, DataTable billTable,DataTable invTable)
        {
            // Clone copies only the schema, and ImportRow adds this one row with its flag and msg,
            // so each post carries a single order.
            var edits = editbillno.Clone();
            edits.ImportRow(dr);
            List<string> stepcmdSql = null;
            //订单头
            if (edits != null)
                stepcmdSql = BC.InterfaceLib.Repositories.AutoReSetStockResponse.GetAllRowSaveSql("#editbillno", edits);
            //订单款码
            List<string> stepBillSize = null;
            if (billTable != null)
                stepBillSize = BC.InterfaceLib.Repositories.AutoReSetStockResponse.GetAllRowSaveSql("#billSize", billTable);

            List<string> stepInvSize = null;
            if (invTable != null)
                stepInvSize = BC.InterfaceLib.Repositories.AutoReSetStockResponse.GetAllRowSaveSql("#invinfo", invTable);
            var creatSql = " \r\nCREATE TABLE #editbillno(companyid VARCHAR(10),billno VARCHAR(40),StockID VARCHAR(20),OldStockID VARCHAR(20),"
            + "BillStockID varchar(20),flag BIT DEFAULT(0),msg NVARCHAR(MAX),RuleID varchar(20)) "
           + "\r\nCREATE TABLE #billSize( BillNo VARCHAR(40),MaterialID VARCHAR(20),SizeID VARCHAR(20),  Qty  NUMERIC(24,6))"
           + "\r\nCREATE TABLE #invinfo(MaterialID VARCHAR(20),SizeID VARCHAR(20),Qty NUMERIC(24,6)) \r\n";
            // The creation script goes first so the temp tables exist before the row statements
            // that follow it.
            stepcmdSql.Insert(0, creatSql);
            if (stepBillSize != null)
                stepcmdSql.AddRange(stepBillSize);
            if (stepInvSize != null)
                stepcmdSql.AddRange(stepInvSize);
            string basecmmdexec = " execute spBC_SetStockRuleSettingComit ";
            DataSet ds = PUBEspecial.PostImportData(stepcmdSql, basecmmdexec);
        }
        /// <summary>
        /// Every table is scanned, and later matches overwrite earlier ones. A table with a
        /// RetMessage column becomes errortable, and the table just before it becomes invTable. A
        /// table with BillNo but no RetMessage becomes billTable. For tables in the order item
        /// (BillNo), stock, message, the result is billTable at 0, invTable at 1 and errortable at
        /// 2.
        /// </summary>
        private static void GetCheckResult(DataSet checkresult, ref DataTable errortable, ref DataTable billTable, ref DataTable invTable)
        {
            foreach (DataTable dt in checkresult.Tables)
            {
                if (dt.Columns.Contains("RetMessage"))
                {
                    errortable = dt;
                    var index = checkresult.Tables.IndexOf(dt);
                    if (index - 1 >= 0)
                        invTable = checkresult.Tables[index - 1];
                }
                else if (dt.Columns.Contains("BillNo"))
                {
                    billTable = dt;
                }
            }

            // A non-blank RetMessage drops the stock table, so that order is posted without stock
            // rows.
            if (errortable != null && errortable.Rows.Count > 0 && !string.IsNullOrWhiteSpace(errortable.Rows[0]["RetMessage"].ToString()))
            {
                invTable = null;
            }

        }
    }
}
