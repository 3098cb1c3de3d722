/*
 * Runs a background worker that reads per-company settings, and for each enabled company whose
 * interval has passed, posts that company's pending bills one at a time through spBC_SalToPos,
 * writing an order log entry for each outcome. Start launches Rund on a background thread, and
 * Stop clears the shared run flag and aborts that thread. Rund keeps each company's last run time
 * in LastModifys and calls UpdateRow. UpdateRow fetches the due bills and posts each one.
 * FillSuccessData turns the returned tables into pick-status log lines and a return value, and
 * WriteOrderLog records them.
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
    public class AotuSalPosDataCenter : AbsDataCenter
    {
        /// <summary>
        /// The worker thread. It is null until Start and again after Stop.
        /// </summary>
        private Thread _main = null;

        public AotuSalPosDataCenter()
        {
            Name = "代销订单自动出库";
            Type = (int)BC.InterfaceLib.BCDataCenterTypeEnum.SalAotuPos;
        }

        /// <summary>
        /// Last run time per companyid for this instance. A company seen for the first time is
        /// seeded with the base LastModify, so that value decides whether its first check is due.
        /// </summary>
        Dictionary<string, DateTime> LastModifys = new Dictionary<string, DateTime>();


        public override void Start(ref DataCenterPara IsRund)
        {
            // The parameter object is kept, not copied, so clearing its IsRund flag from outside
            // ends the loop at its next check.
            _IsRund = IsRund;
            _main = new Thread(new ThreadStart(Rund));
            // As a background thread it does not keep the process alive when the service host
            // exits.
            _main.IsBackground = true;
            _main.Start();
        }

        public override void Stop()
        {
            // The flag is cleared first so the loop would end on its own check. Abort then ends a
            // thread that is asleep or blocked in a call.
            _IsRund.IsRund = false;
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

                    string Parastr = "execute spBC_SalForAutoPosSettingPara ";
                    // Each row carries companyid, UserID, IsRun and MINUTE for one company.
                    DataTable dtPara = Wordbook.ExecutQuery(Parastr);

                    if (dtPara == null || dtPara.Rows.Count == 0)
                    {
                        // With no settings at all, it waits a full minute before polling again.
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(60));
                        continue;
                    }

                    foreach (DataRow dr in dtPara.Rows)
                    {

                        // While IsDbaActive is true, each row only pauses half a second. A pass
                        // over 4 rows therefore takes about 2 s and does no work.
                        if (IsDbaActive())
                        {
                            Console.WriteLine("dba时间！！！");
                            Thread.Sleep(500);
                        }
                        else
                        {
                            string CompanyID = dr["companyid"].ToString();
                            string userid = dr["UserID"].ToString();
                            DateTime dtLast;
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
                            // A disabled company is skipped, but it still keeps the entry seeded
                            // just above.
                            if (IsRun == false)
                            {
                                continue;
                            }

                            int Minute = Convert.ToInt32(dr["MINUTE"]);

                            // With MINUTE 10 and a last run at 09:00, a check at 09:07 sees 7
                            // minutes and skips the company. At 09:10 it sees 10 and runs it. A
                            // MINUTE of 0 or less makes the company due on every pass.
                            if (DateTime.Now.Subtract(dtLast).TotalMinutes >= Minute)
                            {
                                // The stamp is written before the work runs, so a company whose
                                // UpdateRow throws still waits a full interval before it is tried
                                // again.
                                dtLast = DateTime.Now;
                                LastModifys[CompanyID] = dtLast;
                            }
                            else
                            {
                                continue;
                            }

                            // This second check comes after the stamp. A company stamped here but
                            // skipped is not tried again until its next interval.
                            if (IsDbaActive())
                            {
                                continue;
                            }
                            /*代销订单自动出库*/

                            try
                            {
                                // Exceptions are caught per company so the remaining companies in
                                // the pass are still handled.
                                UpdateRow(CompanyID,userid);
                            }
                            catch (Exception ex)
                            {
                                Loger.WriteLog(ex);
                            }
                            finally
                            {
                            }
                        }

                    }

                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
                }
                catch (Exception exec)
                {
                    Console.WriteLine(exec.Message);
                    Console.WriteLine(exec.StackTrace);
                    Loger.WriteLog(exec);
                    Loger.WriteQueueLog(exec.Message);

                    // A failure anywhere in the pass goes to the console, the file log and the
                    // queue log, then the loop pauses one minute.
                    System.Threading.Thread.Sleep(TimeSpan.FromMinutes(1));
                }
            }
        }

        /// <summary>
        /// Handles one company. Each bill row returned by spBC_GetSalForAutoPos is posted with the
        /// companyid from that row and the caller's userid. A failure on one bill is logged and the
        /// next bill continues.
        /// </summary>
        public static void UpdateRow(string CompanyID, string userid)
        {
            try
            {
                /*100202,10020403,开始匹配代销出库参数*/

                string excSql = " EXECUTE spBC_GetSalForAutoPos '{0}'  ";
                // Quotes are doubled and a null id becomes an empty string, so a value such as
                // O'Neil is sent as O''Neil inside the literal.
                using (DataTable edits = Wordbook.ExecutQuery(string.Format(excSql, (CompanyID ?? string.Empty).Replace("'", "''"))))
                {
                    if (edits == null || edits.Rows.Count == 0) { return; }
                    foreach (DataRow dr in edits.Rows)
                    {
                        try
                        {

                            string companyid = dr["companyid"].ToString();
                            string billno = dr["billno"].ToString();
                            string errormsg = "";
                            //订单POS出库
                            string sql = string.Format("EXECUTE spBC_SalToPos  @companyid='{0}', @billno='{1}',@UserID='{2}',@FormLang='{3}' ", companyid.Replace("'", "''"), billno.Replace("'", "''"), (userid ?? string.Empty).Replace("'", "''"),"CN");
                            DataSet dsResult = null;
                            try
                            {

                                // No preparatory statements are sent, only the procedure call.
                                dsResult = PUBEspecial.PostImportData(new List<string>(), sql);
                            }
                            catch (Exception ex)
                            {
                                Loger.WriteLog(ex);
                                errormsg = ex.Message + " AotuSalPosDataCenter.updaterow.exe checksql " + sql;
                                // When the post throws, the exception text goes into the order
                                // log, and the goto skips reading any result for this bill.
                                WriteOrderLog(companyid, userid, billno, "代销订单出库异常：" + ex.Message, 0);
                                goto endop;
                            }
                            string pickstatus = "";
                            string retval = "";
                            // If no returned table has a retval column, retval stays empty. The
                            // empty value is not "0", so it is logged as a failure with nothing
                            // appended.
                            FillSuccessData(companyid, userid, dr, dsResult, ref pickstatus, ref retval);
                            var msg = string.Empty;
                            // Only the exact string "0" counts as success. For example, "1" logs
                            // the failure message with "1" appended.
                            if (retval == "0")
                            {
                                msg = "代销订单自动出库成功！";
                                WriteOrderLog(companyid, userid, billno, msg, 0);
                            }
                            else
                            {
                                msg =  "代销订单自动出库失败！" + retval;
                                WriteOrderLog(companyid, userid, billno, msg, 0);
                            }
                        endop:;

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
        private static void PostEditBillAndSaveLog(DataTable editbillno, DataRow dr, DataTable billTable, DataTable invTable)
        {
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
            stepcmdSql.Insert(0, creatSql);
            if (stepBillSize != null)
                stepcmdSql.AddRange(stepBillSize);
            if (stepInvSize != null)
                stepcmdSql.AddRange(stepInvSize);
            string basecmmdexec = " execute spBC_SetStockRuleSettingComit ";
            DataSet ds = PUBEspecial.PostImportData(stepcmdSql, basecmmdexec);
        }

        /// <summary>
        /// Writes one order log row through spBC_WriteOrderLog. The four string arguments are
        /// quoted with their quotes doubled, and null ids become empty strings. billtype is written
        /// unquoted as a number.
        /// </summary>
        public static void WriteOrderLog(string companyID, string userid, string billno, string msg, int billtype)
        {
            try
            {
                string sql = " execute spBC_WriteOrderLog '{0}','{1}','{2}','{3}',{4}";
                // An empty message writes nothing; failures only go to the file log so that
                // logging can never break shipping.
                if (!string.IsNullOrWhiteSpace(msg))
                Wordbook.ExecutSql(string.Format(sql, (companyID ?? string.Empty).Replace("'", "''"), (userid ?? string.Empty).Replace("'", "''"), (billno ?? string.Empty).Replace("'", "''"), msg.Replace("'", "''"), billtype));
            }
            catch (Exception ex)
            {
                Loger.WriteLog(ex);
            }
        }

        /// <summary>
        /// Every table in the result is scanned. Each table with a flag column adds one log line
        /// per row, built from its BillNo and the described PickStatus, and _pickstatus ends up
        /// holding the last row's status. retval takes the first row of the last table that has a
        /// retval column. Column lookups ignore case, so "retval" matches a RetVal column.
        /// </summary>
        private static void FillSuccessData(string companyid,string userid, DataRow dr, DataSet ds, ref string _pickstatus, ref string retval)
        {
            foreach (DataTable table in ds.Tables)
            {
                if (table.Columns.Contains("flag"))
                {
                    foreach (DataRow row in table.Rows)
                    {
                        var billno = row["BillNo"].ToString();
                        _pickstatus = row["PickStatus"].ToString();
                        WriteOrderLog(companyid, userid, billno, "代销订单自动出库,单号:" + billno + ",状态为:" + GetPickStatusDesc(_pickstatus), 0);
                    }

                }
                if (table.Columns.Contains("retval") && table.Rows.Count > 0)
                {
                    retval = table.Rows[0]["RetVal"].ToString();
                    
                }
            }

        }

        /// <summary>
        /// Maps the codes "0" through "12" to labels. Codes 1 and 10 share a label, and so do 3 and
        /// 11. Any other string, such as "13" or " 3", gives an empty string, as does null or blank
        /// input.
        /// </summary>
        private static string GetPickStatusDesc(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return string.Empty;
            switch (id)
            {
                case "0":
                return "未开拣";
                case "1":
                return "已开拣";
                case "2":
                return "重拣";
                case "3":
                return "已拣完";
                case "4":
                return "已开验";
                case "5":
                return "已验完";
                case "6":
                return "已复核";
                case "7":
                return "已完成";
                case "8":
                return "未分拣";
                case "9":
                return "已分拣未开拣";
                case "10":
                return "已开拣";
                case "11":
                return "已拣完";
                case "12":
                return "已作废";
                default:
                return string.Empty;
            }
        }
    }
}
