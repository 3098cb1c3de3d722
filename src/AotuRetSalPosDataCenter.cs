/*
 * Runs a background polling loop that reads per-company settings from a stored procedure. For each
 * enabled company whose configured minute interval has passed, it calls UpdateRow. UpdateRow lists
 * that company's bills through a second procedure, runs spBC_RetSalToPos once per bill and writes
 * each result through WriteOrderLog. LastModifys holds the last run time per company across passes
 * and is used only inside Rund. Start must run before Stop, and all SQL text is built with
 * string.Format after SqlText doubles single quotes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using FacPUB;
using System.Threading;
using System.Diagnostics;
using System.Data.Sql;
using System.Data.SqlClient;
namespace DordaNia
{
    public class AotuRetSalPosDataCenter : AbsDataCenter
    {
        /// <summary>
        /// Start creates this thread; Stop calls Abort on it and then clears it, so Stop expects
        /// Start to have run first.
        /// </summary>
        Thread _main = null;
        /// <summary>
        /// Keyed by company ID. A company seen for the first time is seeded with the inherited
        /// LastModify value, so its first run waits until its interval has elapsed from that value.
        /// </summary>
        Dictionary<string, DateTime> LastModifys = new Dictionary<string, DateTime>();
        public AotuRetSalPosDataCenter()
        {
            this.Name = "代销订单自动入库";
            this.Type = 8;
        }

        public override void Start(ref DataCenterPara IsRund)
        {
            // The loop re-reads IsRund from this shared object on each pass, so the caller ends
            // the loop by clearing that flag.
            _IsRund = IsRund;
            _main = new Thread(this.Rund);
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
            while (this._IsRund.IsRund)
            {
                try
                {
                    Service1.UpdateDbInfo(false);
                    string sql = "execute spBC_AutoRetOrderToPosSaleSettingPara ";
                    DataTable dtsource = Wordbook.ExecutQuery(sql);
                    if (dtsource == null || dtsource.Rows.Count == 0)
                    {
                        // When there are no settings rows, the loop waits 60 seconds instead of
                        // the usual 5 before querying again.
                        Thread.Sleep(TimeSpan.FromSeconds(60));
                        continue;
                    }
                    foreach (DataRow dr in dtsource.Rows)
                    {
                        // While IsDbaActive is true, the row is skipped after a half-second pause
                        // and its timestamp is left unchanged, so the company is tried again on a
                        // later pass.
                        if (IsDbaActive())
                        {
                            Console.WriteLine("dba时间！！！");
                            Thread.Sleep(500);
                            continue;
                        }
                        string CompanyID = dr["companyid"].ToString();
                        string userid = dr["UserID"].ToString();
                        DateTime lastModify;
                        if (!LastModifys.ContainsKey(CompanyID))
                        {
                            lastModify = LastModify;
                            LastModifys.Add(CompanyID, lastModify);
                        }
                        else
                        {
                            lastModify = LastModifys[CompanyID];
                        }
                        //是否自动设置
                        bool isrun = Convert.ToBoolean(dr["IsRun"]);
                        // Disabled companies are skipped only after seeding, so their dictionary
                        // entry still exists.
                        if (!isrun)
                            continue;
                        //按分钟执行
                        int minute = Convert.ToInt32(dr["MINUTE"]);
                        DateTime dNow = DateTime.Now;
                        // Example: with MINUTE 10 and a last run at 9:00, a check at 9:07 gives 7
                        // minutes and the row is skipped; at 9:10 it runs and the stamp becomes
                        // 9:10. MINUTE 0 or below runs on every pass. The stamp is set before
                        // UpdateRow, so a failed run still waits a full interval.
                        if (dNow.Subtract(lastModify).TotalMinutes >= minute)
                        {
                            lastModify = DateTime.Now;
                            LastModifys[CompanyID] = lastModify;
                        }

                        else
                            continue;
                        // Checked again just before the work, because time may have passed since
                        // the first check.
                        if (IsDbaActive())
                            continue;
                        try
                        {
                            UpdateRow(CompanyID, userid);
                        }
                        catch (Exception ex)
                        {
                            Loger.WriteLog(ex);
                        }
                        finally
                        {

                        }
                    }//数据库data


                    // Sets the pause between passes while there are settings rows.
                    Thread.Sleep(TimeSpan.FromSeconds(5));

                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    Loger.WriteLog(ex);
                    Loger.WriteQueueLog(ex.Message);
                    // Any failure in a pass waits one minute and then retries; LastModifys keeps
                    // its values.
                    Thread.Sleep(TimeSpan.FromMinutes(1));
                }
            }
        }



        public static void UpdateRow(string CompanyID, string userid)
        {
            try
            {
                string selectbillnosql = " EXECUTE spBC_AutoRetOrderToPosSaleSearch '{0}'  ";

                // The company ID is quote-escaped before it is placed inside the quoted procedure
                // argument.
                using (DataTable billnodt = Wordbook.ExecutQuery(string.Format(selectbillnosql, SqlText(CompanyID))))
                {
                    if (billnodt == null || billnodt.Rows.Count == 0)
                        return;
                    foreach (DataRow billnodr in billnodt.Rows)
                    {
                        try
                        {
                            #region 代销订单自动入库
                            //代销订单自动入库
                            string acompanyid = billnodr["companyid"].ToString();
                            string billno = billnodr["billno"].ToString();
                            // Placeholders in order: company, bill number, user, language. The
                            // procedure receives the CompanyID argument, while the log calls below
                            // use the row's companyid value.
                            const string tsql = @"  
  declare @RetVal Int   =0            --返回值  
  declare @CompanyID Varchar(10)  ='{0}'      --公司ID  
  declare @BillNo varchar(40)  ='{1}'
  declare  @UserID Varchar(20)  ='{2}'       --用户ID  
  declare @FormLang Varchar(2)   ='{3}'     --客户端选用语种   

 EXECUTE spBC_RetSalToPos
    @RetVal  OUT ,      --返回值  
    @CompanyID  ,     --公司ID  
    @BillNo  ,
    @UserID  ,      --用户ID  
    @FormLang        --客户端选用语种   

";

                            var outrowcount = "";
                            object checkresult = null;
                            string checksql = string.Empty;
                            try
                            {
                                checksql = string.Format(tsql,
                                    SqlText(CompanyID),// CompanyID Varchar(10)',     --公司ID
                                SqlText(billno),
                                    SqlText(userid), //  UserID Varchar(20)',      --用户ID
                                    "CN"//  FormLang Varchar(2)         --客户端选用语种
                            );
                                // The scalar result is compared as text: "0" counts as success and
                                // any other value is appended to the failure message. A null
                                // result throws at ToString and is logged by the catch below, with
                                // no order log written.
                                checkresult = Wordbook.ExecuteScalar<object>(checksql);

                            }
                            catch (Exception ex)
                            {
                                Loger.WriteLog(ex);
                                outrowcount = ex.Message + " AotuRetSalPosDataCenter.updaterow.exe checksql " + checksql;

                                WriteOrderLog(acompanyid, userid, billno, "代销订单入库异常：" + ex.Message, 0);
                                // A failed call logs the error against this bill and moves on to
                                // the next bill.
                                continue;
                            }


                            string msg = string.Empty;
                            if (checkresult.ToString() == "0")
                            {
                                msg = "代销订单自动入库成功！";
                                WriteOrderLog(acompanyid, userid, billno, msg, 0);
                            }
                            else
                            {

                                if (msg == null)
                                    msg = string.Empty;
                                msg = "代销订单自动入库失败！" + checkresult.ToString();
                                WriteOrderLog(acompanyid, userid, billno, msg, 0);

                            }


                            #endregion
                        }
                        catch (Exception en)
                        {
                            Loger.WriteLog(en);
                        }

                    }//单号 
                }//单号DataTable

            }
            catch (Exception ex)
            {
                Loger.WriteLog(ex);
                Console.WriteLine(ex.Message);
            }

        }



        #region 写处理日志
        /// <summary>
        /// Nothing is written when msg is empty or whitespace. billtype is inserted unquoted as a
        /// number, and msg has its quotes doubled inline.
        /// </summary>
        public static void WriteOrderLog(string companyID, string userid, string billno, string msg, int billtype)
        {
            try
            {
                string strsql = " execute spBC_WriteOrderLog '{0}','{1}','{2}','{3}',{4}";
                if (string.IsNullOrWhiteSpace(msg)) return;
                Wordbook.ExecutSql(string.Format(strsql, SqlText(companyID), SqlText(userid), SqlText(billno), msg.Replace("'", "''"), billtype));
            }
            catch (Exception ex)
            {
                Loger.WriteLog(ex);
            }
        }
        #endregion

        private static string SqlText(string value)
        {
            // Doubles each single quote, so a'b becomes a''b. A null input stays null, and
            // string.Format renders it as an empty string, giving ''.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
