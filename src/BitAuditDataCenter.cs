/*
 * Runs a background service that repeatedly reads the configured auto-audit rules, loads each
 * company's pending sales orders and audits them in slices of 200, waiting two minutes between
 * passes. Rund drives each cycle, and UpdateRow fetches rules and orders and hands each slice to
 * Audit. Audit first checks stock for whole groups of bills through CheckStockBit, then runs a
 * long chain of per-order field, detail, payment and status checks, and submits the orders that
 * pass through AudiBit. Every check records its outcome in the order row's ErrorType, AuditResult
 * and Warning columns. Later checks read those columns, and WriteAuditBitSalLog and
 * SaveAuditSalLog persist them at the end of each slice. After submission, the order's new status
 * decides whether trace or refund updates go back to the online platforms.
 */
using BC.InterfaceLib.Repositories;
using DordaNia.Maths;
using BaoShengSDK.Request;
using FacPUB;
using FrmBCApi;
using FrmBCApi.BaoShengAPI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DordaNia
{
    /// <summary>
    /// Owns one worker thread. Its state is the filter string, the thread handle and the _IsRund
    /// holder that Start stores. Everything else is passed between methods as DataRow and DataSet
    /// values, and the order rows themselves carry each audit result.
    /// </summary>
    public class BitAuditDataCenter : AbsDataCenter
    {
        /// <summary>
        /// Declares the #SalOrderMaster temp table that WriteAuditBitSalLog puts before its row
        /// inserts, so the table exists when the inserts run. Its five columns are the only ones
        /// that method leaves without the ReadOnly flag.
        /// </summary>
        private const string autoDeclaretable = @"
                                        create table #SalOrderMaster
                                        (
                                          CompanyID VARCHAR(400),
                                          BillNo VARCHAR(400),
                                          SaleType VARCHAR(400),
                                          AuditResult NVARCHAR(400),
                                          ErrorType  VARCHAR(400)

                                        )                                      

                                        ";
        /// <summary>
        /// Filter expression that UpdateRow applies with DataTable.Select to the rule settings, so
        /// this instance only audits for the rules it matches. Rund also hands it to
        /// RundStockRuleSettingForAudit on every cycle.
        /// </summary>
        private string _OnlineTypeFilter = null;
        public string OnlineTypeFilter
        {
            get { return _OnlineTypeFilter; }
            set { _OnlineTypeFilter = value; }
        }

        /// <summary>
        /// 该线程执行自动审核
        /// </summary>
        Thread _main = null;
        /// <summary>
        /// Stores the filter before Start is called, so the first cycle already uses it. The Name
        /// set here labels the service as the auto-audit service.
        /// </summary>
        public BitAuditDataCenter(string onlineTypeFilter)
        {
            this.OnlineTypeFilter = onlineTypeFilter;
            this.Name = "自动审核服务";
        }
        /// <summary>
        /// 开始
        /// </summary>
        public override void Start(ref DataCenterPara IsRund)
        {
            // The thread runs Rund. As a background thread it does not keep the process alive once
            // the foreground threads end.
            this._main = new Thread(this.Rund);
            _main.IsBackground = true;
            // _IsRund has to be set before the thread starts, because Rund reads _IsRund.IsRund as
            // its very first step.
            this._IsRund = IsRund;
            this._main.Start();
        }
        /// <summary>
        /// 停止
        /// </summary>
        public override void Stop()
        {
            // Abort can end the thread anywhere in a cycle, including inside Audit before the
            // batch log writes at the end of a slice.
            _main.Abort();
            _main = null;
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlText(string value)
        {
            // Doubles each single quote so a value can sit inside a '...' SQL literal. For
            // example, O'Neil becomes O''Neil. A null stays null, and string.Format then inserts
            // it as an empty string.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 写入数据的方法
        /// </summary>
        private void UpdateRow()
        {
            // Refreshes the shared database and API session state at the start of each pass,
            // before any rule or order query runs.
            Service1.UpdateDbInfo(false);
            AbsAPI.UpdateSessionsStatic();

            // Every rule setting is read, and OnlineTypeFilter narrows the rows. When no row
            // matches, the pass logs a notice and returns without touching any order.
            DataTable dt = Wordbook.ExecutQuery(" EXECUTE spBC_AuditRuleSettings ");
            DataRow[] settingRows = dt.Select(this.OnlineTypeFilter);
            if (settingRows == null || settingRows.Count() == 0)
            {
                Loger.WriteQueueLog("没有配置自动审核规则信息！");
                return;
            }
            // The finally block releases the settings table even when a rule throws outside its
            // own try.
            try
            {
                DataRow MySetting;

                for (int Row_comp = 0; Row_comp < settingRows.Length; Row_comp++)
                {
                    MySetting = settingRows[Row_comp];

                    // Each rule runs inside its own try. A failure for one company or rule is
                    // logged and written to the console, and the loop moves on to the next rule.
                    try
                    {
                        // A setting row supplies the company, the rule, the user ID under which
                        // orders are audited and logged, the user name used in trace posts and
                        // refund memos, and the isNotUpdate switch that lets Audit skip the online
                        // status checks.
                        string companyid = MySetting["CompanyID"].ToString();
                        string ruleid = MySetting["RuleID"].ToString();

                        string userid = MySetting["AuditUserID"].ToString();
                        string username = MySetting["UserName"].ToString();
                        string isNotUpdate = MySetting["isNotUpdate"].ToString();

                        Console.WriteLine("CompanyID:" + companyid + ";RuleID:" + ruleid);

                        // spBC_NoBitAuditSalOrder runs before the pending orders are read. If it
                        // throws, the error is logged and the rule still goes on to read and audit
                        // its orders.
                        try
                        {
                            string nobitDataSql = "EXECUTE spBC_NoBitAuditSalOrder '{0}','{1}' ";
                            nobitDataSql = string.Format(nobitDataSql, SqlText(companyid), SqlText(ruleid));
                            DataSet getnoBitData = Wordbook.ExecutQueryForDS(nobitDataSql);
                        }
                        catch (Exception centerorder_ex)
                        {
                            Loger.WriteLog(centerorder_ex);
                            Console.WriteLine(centerorder_ex.Message + centerorder_ex.StackTrace);
                        }

                        //获取待审核的单据信息
                        string sel = @"EXECUTE spBC_BitAuditSalOrder '{0}','{1}' ";
                        // spBC_BitAuditSalOrder returns the pending orders as table 0 and the
                        // limited-purchase settings as table 1. Audit reads only the first
                        // settings row.
                        sel = string.Format(sel, SqlText(companyid), SqlText(ruleid));
                        DataSet ds = Wordbook.ExecutQueryForDS(sel);


                        System.Data.DataTable dtlsaloder = ds.Tables[0];
                        System.Data.DataTable minSetting = ds.Tables[1];

                        DataRow[] rows = dtlsaloder.Select();


                        // Orders go to Audit in slices of 200, and the slice count is rounded up.
                        // 450 rows give Ceiling(450/200) = 3 slices of 200, 200 and 50 rows. 0
                        // rows give no slice, so Audit is never called from here with an empty
                        // array.
                        int skipnum = 200;
                        int selectnum = (int)Math.Ceiling((float)rows.Length / (float)skipnum);


                        for (int range = 0; range < selectnum; range++)
                        {

                            // Skip and Take cut slice number range out of the same rows array.
                            // Every row is visited once, in the order the procedure returned them.
                            DataRow[] lchsdrs = rows.Skip(range * skipnum).Take(skipnum).ToArray();
                            // A slice that throws is logged and the next slice still runs. Rows of
                            // the failed slice keep whatever results Audit had already written
                            // into them.
                            try
                            {
                                Audit(companyid, lchsdrs, userid, username, ruleid, minSetting, isNotUpdate);
                            }
                            catch (Exception ex_lch)
                            {
                                Loger.WriteLog(ex_lch);
                                Console.WriteLine(ex_lch.Message + ex_lch.StackTrace);
                            }
                            lchsdrs = null;

                        }
                        // The tables and the data set are released only after all slices, because
                        // Audit writes into their rows until the last slice ends.
                        if (dtlsaloder != null)
                        {
                            dtlsaloder.Dispose();
                            dtlsaloder = null;
                        }
                        if (minSetting != null)
                        {
                            minSetting.Dispose();
                            minSetting = null;
                        }

                        if (rows != null)
                        {

                            rows = null;
                        }
                        if (ds != null)
                        {
                            ds.Dispose();
                            ds = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Loger.WriteLog(ex);
                        Console.WriteLine(ex.Message + ex.StackTrace);
                    }
                }
            }
            finally
            {
                if (dt != null)
                {
                    dt.Dispose();
                    dt = null;
                }
            }
        }

        /// <summary>
        /// 记录修改批记录日志
        /// </summary>
        /// <param name="rowtable"></param>
        public static void WriteAuditBitSalLog(string auditBitMode, string userID, DataTable rowtable)
        {
            // Every column other than the five declared in autoDeclaretable gets the
            // ExtendedProperties flag ReadOnly before GetAllRowSaveSql turns the rows into insert
            // statements for #SalOrderMaster.
            DataColumnCollection columns = rowtable.Columns;
            foreach (DataColumn dc in columns)
            {
                if (dc.ColumnName.ToString() != "CompanyID"
            && dc.ColumnName.ToString() != "BillNo"
            && dc.ColumnName.ToString() != "SaleType"
            && dc.ColumnName.ToString() != "AuditResult"
            && dc.ColumnName.ToString() != "ErrorType"
                    )
                {
                    dc.ExtendedProperties["ReadOnly"] = true;
                }

            }

            // The CREATE TABLE text goes to index 0 so that it runs before the inserts. The
            // spBC_WriteOrderLogBatch call is then passed to PostImportData to run after them.
            List<string> inserSql = AutoReSetStockResponse.GetAllRowSaveSql("#SalOrderMaster", rowtable);
            inserSql.Insert(0, autoDeclaretable);


            // The mode and the user ID are declared as SQL variables and given to
            // spBC_WriteOrderLogBatch. Audit passes mode "1" and the auditing user's ID.
            string excuteSql = @"
                                    declare @auditBitMode varchar(100)='{0}'
                                    declare @UserID varchar(400)='{1}'
                                    execute spBC_WriteOrderLogBatch @auditBitMode,@UserID
                             ";
            // Both values are quote-escaped, because they are formatted into '...' literals of the
            // script.
            PUBEspecial.PostImportData(inserSql, string.Format(excuteSql, SqlText(auditBitMode), SqlText(userID)));
        }

        /// <summary>
        /// 微信分销检查订单的退款状态.......
        /// </summary>
        /// <param name="orderdetails"></param>
        /// <returns></returns>
        private static int CheckIsRefund(DataTable orderdetails,string[] excheckonlinetype,List<string> refands,string onlinetye)
        {
            //排除这些状态的退款状态
            string[] arrayrefund = new string[] { "NO_REFUND", "CLOSED" };
            // For an onlinetye listed in excheckonlinetype, the refund states come from refands,
            // which Audit gathers from the platform API. For any other type they come from each
            // detail row's RefundStatus column. Blank values, NO_REFUND and CLOSED are not
            // counted, so {null, "NO_REFUND", "CLOSED", "A"} gives 1. Any count above 0 makes
            // Audit add a refund warning.
            if (excheckonlinetype.Contains(onlinetye))
            {
                return refands.Where(c => !string.IsNullOrWhiteSpace(c) &&
                 !arrayrefund.Contains(c)).Count();
            }
            else
            {
                return orderdetails.AsEnumerable().Where(c => !string.IsNullOrWhiteSpace(c.Field<string>("RefundStatus")) &&
                 !arrayrefund.Contains(c.Field<string>("RefundStatus"))).Count();
            }
        }

        /// <summary>
        /// 数字对应小数点
        /// </summary>
        /// <returns></returns>
        string DisplayNum(decimal n, int digist)
        {
            // Builds a format such as {0:f2}, so DisplayNum(12.5m, 2) gives "12.50". Audit uses it
            // to print both amounts in the payment mismatch messages.
            return string.Format("{0:f" + digist + "}", n);
        }

        /// <summary>
        /// Turns a stock check result from CheckBillData into a pass flag and a message. A null
        /// result, or one without tables, passes. If the first table has more than one column, it
        /// is read as shortage rows with SizeName and StockQty, and it passes only when
        /// CheckBillData renamed it Pass. A one-column first table is the failure message form, and
        /// its first cell becomes the error text.
        /// </summary>
        protected void CheckBillLogic(DataSet returnDataSet, ref bool checkPass, ref string errormsg)
        {
            if (returnDataSet == null || returnDataSet.Tables.Count == 0)
            {
                checkPass = true;
                return;
            }
            // Example: a Pass table with rows (M, 2) and (L, 0) gives checkPass true and the
            // message 库存不足!;尺码：M;库存:2,尺码：L;库存:0. CheckStockSingle then keeps that message as a
            // warning, not an error.
            if (returnDataSet.Tables[0].Columns.Count > 1)
            {
                errormsg = "库存不足!";
                List<string> misList = new List<string>();
                foreach (DataRow row in returnDataSet.Tables[0].Rows)
                {
                    string erpcode = row["SizeName"].ToString();
                    int Ptyqty = Convert.ToInt32(row["StockQty"]);
                    misList.Add("尺码：" + erpcode + ";库存:" + Ptyqty);
                }
                if (misList.Count > 0)
                {
                    errormsg = errormsg + ";" + String.Join(",", misList.ToArray());
                }
                // Tables.Contains matches on table name. Only a first table that CheckBillData
                // renamed to Pass, and that DataSet.Clone in CheckStockBit kept under that name,
                // makes the check pass.
                if (returnDataSet.Tables.Contains("Pass"))
                {
                    checkPass = true;
                }
                else
                {
                    checkPass = false;
                }
            }
            else
            {
                // This branch reads Rows[0]. It relies on CheckBillData having removed empty
                // tables and on the message table holding exactly one row.
                checkPass = false;
                errormsg = returnDataSet.Tables[0].Rows[0][0].ToString();
            }

        }
        /// <summary>
        /// After an order of OnlineType "0" reaches status "1" or "4", posts two trade traces for
        /// each related shop bill. X_TO_SYSTEM goes first, and X_SERVICE_AUDITED follows only when
        /// the first post returns true. Rows with an empty ShopBillNo are skipped. Any exception is
        /// logged and swallowed, so it never changes the order's audit result.
        /// </summary>
        private static void WriteTaoBaoOrderOnLineStatus(string companyid, string billno, string username)
        {
            //根据订单获取 shopbillno信息.....
            try
            {

                // SP_BC_GetShopBillNoInfo returns one row per shop bill of the order, each with
                // its own SellCode, OnlineType, ShopID and OrderIds.
                string sql = @"exec SP_BC_GetShopBillNoInfo  '{0}','{1}'";
                sql = string.Format(sql, SqlText(companyid), SqlText(billno));
                DataTable dtinfo = Wordbook.ExecutQuery(sql);
                foreach (DataRow dr in dtinfo.Rows)
                {
                    if (dr["ShopBillNo"].ToString() != string.Empty)
                    {



                        // A repository is built for each row, from that row's seller, online type
                        // and shop values. Both posts for that shop bill share it.
                        OfficeLineSendRepositories ot = new OfficeLineSendRepositories(null, dr["SellCode"].ToString(), dr["OnlineType"].ToString(), companyid, dr["ShopID"].ToString());


                        string shopbillno = dr["ShopBillNo"].ToString();
                        string orderids = dr["OrderIds"].ToString();

                        // Both posts carry the current time as yyyy-MM-dd HH:mm:ss, and the user
                        // name in two arguments.
                        bool isupdate = ot.JdsTradeTracesPost(shopbillno, orderids, "X_TO_SYSTEM", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), username, username, dr["SellCode"].ToString());
                        if (isupdate)
                        {
                            ot.JdsTradeTracesPost(shopbillno, orderids, "X_SERVICE_AUDITED", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), username, username, dr["SellCode"].ToString());
                        }


                    }
                }

            }
            catch (Exception ex)
            {
                Loger.WriteLog(ex);
            }
        }

        /// <summary>
        /// Filters the cached material table in memory, so no query runs per detail row. The
        /// conditions start with and, so "1=1" goes first: one condition gives "1=1   and
        /// (MaterialCode = 'X')". Matching rows are imported into a clone, so callers get a
        /// separate table with the same columns.
        /// </summary>
        private DataTable GetMaterial(DataTable allmat, IList<string> where)
        {
            List<string> allmatwhere = where.ToList<string>();
            allmatwhere.Insert(0, "1=1");
            DataRow[] drs = allmat.Select(String.Join("  ", allmatwhere.ToArray()));
            DataTable dtls = allmat.Clone();
            foreach (DataRow row in drs)
            {
                dtls.ImportRow(row);
            }
            return dtls;
        }
        /// <summary>
        /// 获取所有货品
        /// </summary>
        private DataTable GetMaterial()
        {
            // Loads every material's ID and code in one query. Audit calls this once per slice and
            // checks each detail row against the resulting table.
            string sql = @" SELECT m.MaterialID,m.MaterialCode  FROM dbo.SD_Mat_Material m   ";
            return Wordbook.ExecutQuery(sql);
        }

        /// <summary>
        /// 执行单据检核
        /// </summary>
        /// <returns></returns>
        public DataSet CheckBillData(DataSet fieldDataSet, DataSet billDataSet)
        {
            // Only the first row of the first table is read, and it must carry CompanyID, BillNo
            // and BillTypeID. BillNo may be a comma-joined list, which is how CheckStockBit passes
            // it.
            string companyid = billDataSet.Tables[0].Rows[0]["CompanyID"].ToString();
            string billno = billDataSet.Tables[0].Rows[0]["BillNo"].ToString();
            string billtypeid = billDataSet.Tables[0].Rows[0]["BillTypeID"].ToString();
            string storageID = string.Empty;
           
            // StockID takes precedence over OutStockID. CheckBillDataForBit always adds both
            // columns, so a call through it uses the StockID value, even when that value is empty.
            if (billDataSet.Tables[0].Columns.Contains("StockID"))
            {
                storageID = billDataSet.Tables[0].Rows[0]["StockID"].ToString();
            }
            else if (billDataSet.Tables[0].Columns.Contains("OutStockID"))
            {
                storageID = billDataSet.Tables[0].Rows[0]["OutStockID"].ToString();
            }

            DataSet s = null;
            try
            {
                // spBC_CheckBill_WF runs with AuditType 2. The script returns the procedure's own
                // result tables plus a final row holding @RetVal, @ParamValue and @return_value,
                // which the code below finds by column name.
                string sql = @"
                        DECLARE	@return_value int,
		                        @RetVal int,
		                        @ParamValue varchar(10)

                        EXEC	@return_value = [spBC_CheckBill_WF]
		                        @RetVal = @RetVal OUTPUT,
		                        @ParamValue = @ParamValue OUTPUT,
		                        @CompanyID = '{0}',
		                        @BillNo = '{1}',
		                        @BillTypeID = '{2}',
		                        @StockID = '{3}',
		                        @AuditType = {4},
		                        @FormLang = N'CN'

                        SELECT	@RetVal as N'@RetVal',@ParamValue as N'@ParamValue',@return_value as N'@return_value'

                        ";
                //审核状态 2-审核
                sql = string.Format(sql, SqlText(companyid), SqlText(billno), SqlText(billtypeid), SqlText(storageID), 2);
                // The whole check runs in one query, and its result tables arrive in one DataSet
                // in the order the script produced them.
                s = Wordbook.ExecutQueryForDS(sql);


                string[] againResult = { "@RetVal", "@ParamValue" };
                string[] strResults = { "", "" };

                if (s != null)
                {
                    DataTable tbcheck = null;

                    // Looks for the table with a @ParamValue column, keeps its @RetVal and
                    // @ParamValue values and removes that table. Only the check's own result
                    // tables are left for the caller.
                    foreach (DataTable dt in s.Tables)
                    {
                        foreach (DataColumn colname in dt.Columns)
                        {
                            if ("@ParamValue".Equals(colname.ColumnName, StringComparison.CurrentCultureIgnoreCase))
                            {
                                tbcheck = dt;
                                strResults[0] = dt.Rows[0]["@RetVal"].ToString();
                                strResults[1] = dt.Rows[0]["@ParamValue"].ToString();
                                break;
                            }
                        }
                    }
                    if (tbcheck != null)
                        s.Tables.Remove(tbcheck);

                }
                // Empty tables are dropped by walking backward, so removing index i never shifts a
                // table not yet visited. For example, [T0 with 2 rows, T1 empty, T2 with 1 row]
                // leaves [T0, T2].
                if (s.Tables.Count > 0)
                {
                    int n = s.Tables.Count;
                    for (int i = n - 1; i >= 0; i--)
                    {
                        if (s.Tables[i].Rows.Count == 0)
                        {
                            s.Tables.RemoveAt(i);
                        }

                    }
                    // An @ParamValue of "1" marks the check as passed. The first remaining table
                    // is renamed Pass, and CheckBillLogic treats that as a pass even when the
                    // table lists shortage rows.
                    if (strResults[1].Trim() == "1")
                    {
                        if (s.Tables.Count > 0)
                        {
                            s.Tables[0].TableName = "Pass";
                        }
                    }
                    // If every table was empty, this return is skipped and the method returns
                    // null. Both callers treat null like an empty result, so the bill passes the
                    // stock stage.
                    return s;
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a data set with one table, one unnamed column and one row
                // holding the exception message. CheckBillLogic reads that shape as a failure and
                // shows the message.
                Loger.WriteLog(ex);
                s = new DataSet();
                if (s.Tables.Count == 0)
                    s.Tables.Add(new DataTable());
                s.Tables[0].Clear();
                s.Tables[0].Columns.Clear();
                s.Tables[0].Columns.Add();
                s.Tables[0].Rows.Add(ex.Message);
                return s;
            }
            return null;
        }
        /// <summary>
        /// 执行单据检核 增加对调拨单的 检核
        /// </summary>
        /// <returns></returns>
        public DataSet CheckBillDataForBit(string companyid, string billno, string billtypeid, string StockID, string OutStockID)
        {
            // Wraps the arguments into the one-row table layout that CheckBillData reads. The
            // field data set argument is passed as null.
            DataSet MyLogicDS = new DataSet();
            DataTable MyLogicTable = new DataTable();
            MyLogicTable.Columns.Add("CompanyID");
            MyLogicTable.Columns.Add("BillNo");
            MyLogicTable.Columns.Add("BillTypeID");
            MyLogicTable.Columns.Add("StockID");
            MyLogicTable.Columns.Add("OutStockID");
            DataRow MyLogicRow = MyLogicTable.NewRow();
            MyLogicRow["CompanyID"] = companyid;
            MyLogicRow["BillNo"] = billno;
            MyLogicRow["BillTypeID"] = billtypeid;
            MyLogicRow["StockID"] = StockID;
            MyLogicRow["OutStockID"] = OutStockID;

            MyLogicTable.Rows.Add(MyLogicRow);
            MyLogicDS.Tables.Add(MyLogicTable);
            var rets = CheckBillData(null, MyLogicDS);

            return rets;
        }


        /// <summary>
        /// 执行审核
        /// </summary>
        /// <param name="arParameter">执行审核参数</param>
        /// <returns>返回消息</returns>
        private static DataSet AudiBit(string[] arParameter)
        {
            // Submits one order through spBC_AudiBitByService and reports the outcome as a data
            // set with one table named Error. That table is empty on success and holds one Msg row
            // on failure. Audit relies on exactly this: zero rows means success.
            string[] strResults = { "@RetVal" }; //用来保存N个结果值
            string[] arResults = { "" }; //用来保存N个结果值
            String msg = "";
            try
            {
                //步骤1：生成一条表单对象所需要的insert语句 执行
                string AudiBitScript = @"
DECLARE	@return_value int, @RetVal int
EXEC @return_value = spBC_AudiBitByService
    @RetVal =@RetVal OUTPUT,
    @CompanyID ='{0}',
    @BillNo ='{1}',
    @BillTypeID ='{2}',
    @UserID ='{3}',
    @StockID ='{4}',
    @AuditType   = {5} ,            --状态  2-审核 3-反审 4-生效
    @FormLang ='CN' ,      --客户端选用语种 
    @ModifyDTM ='{6}'--订单的修改时间--查询 出来的。
";
                // arParameter must hold, in this order, the company, the bill number, the bill
                // type, the user, a status value and the order's modify time. Audit passes "4" as
                // the status value.
                string CompanyIDVar = arParameter[0];
                string BillNoVar = arParameter[1];
                string BillTypeIDVar = arParameter[2];
                string UserIDVar = arParameter[3];
                string StockIDVar = arParameter[4];
                // The modify time is parsed and rewritten as yyyy-MM-dd HH:mm:ss. An unparsable
                // value throws, and the catch turns that into the 执行审核脚本异常 message.
                string ModifyDTM = DateTime.Parse(arParameter[5]).ToString("yyyy-MM-dd HH:mm:ss");

                string ParamValueVar = "";
                // Company, bill, bill type and user values are quote-escaped, because they sit
                // inside '...' literals of the script.
                AudiBitScript = string.Format(AudiBitScript, SqlText(CompanyIDVar), SqlText(BillNoVar), SqlText(BillTypeIDVar), SqlText(UserIDVar), ParamValueVar, StockIDVar, ModifyDTM);

                // PostImportData runs the script followed by select 1. Any returned table with a
                // @RetVal column supplies the result code, and its first row is read.
                DataSet ds = PUBEspecial.PostImportData(new List<string>() { AudiBitScript }, " select 1");
                if (ds != null)
                    foreach (DataTable dt in ds.Tables)
                    {
                        foreach (DataColumn colname in dt.Columns)
                        {
                            if ("@RetVal".Equals(colname.ColumnName, StringComparison.CurrentCultureIgnoreCase))
                            {
                                arResults[0] = dt.Rows[0]["@RetVal"].ToString();
                                break;
                            }
                        }

                    }

                // Only a result code of -1 counts as a failure. If no @RetVal column comes back,
                // the code stays empty and the order counts as audited.
                if (arResults[0].ToString() == "-1")
                {
                    if (StockIDVar == "1")
                        msg = "送审失败！";
                    else
                        msg = "审核失败!";
                }

            }
            catch (Exception ex)
            {
                Loger.WriteLog(ex);
                // An exception is logged, and its text becomes the failure message, so Audit marks
                // the row Error instead of stopping.
                msg = "执行审核脚本异常:" + ex.Message;

            }
            // The Error table is built on every path, so Audit can always read Tables[0] and its
            // Msg column.
            DataSet returndataset = new DataSet();
            DataTable errortable = new DataTable();
            errortable.TableName = "Error";
            errortable.Columns.Add(new DataColumn("Msg", typeof(string)));
            if (!string.IsNullOrWhiteSpace(msg))
            {
                DataRow newrow = errortable.NewRow();
                newrow["Msg"] = msg;
                errortable.Rows.Add(newrow);
            }
            returndataset.Tables.Add(errortable);


            return returndataset;
        }

        /// <summary>
        /// 将单张订单进行库存检核，有暂缓的时候仅记录警告信息
        /// </summary>
        /// <param name="row">订单</param>
        private bool CheckStockSingle(DataRow row, bool noInv, string companyid, DataSet CheckBillDataForBitResult)
        {
            // Applies one bill's share of a stock check to its order row. A failed check sets
            // ErrorType to Error and appends the message to AuditResult. A passed check that still
            // carries shortage text sets Warning instead. A null or table-less share leaves the
            // row unchanged and returns true.
            string AuditResult = row["AuditResult"].ToString();
            string Warning = row["Warning"].ToString();

            if (CheckBillDataForBitResult != null && CheckBillDataForBitResult.Tables.Count > 0)
            {
                bool v = false;
                string errormsg = "";
                // CheckBillLogic fills v and errormsg. An empty message on a passing result leaves
                // the row as it was.
                CheckBillLogic(CheckBillDataForBitResult, ref v, ref errormsg);
                if (!v)
                {

                    row["ErrorType"] = ErrorType.Error;
                    AuditResult += ";" + errormsg;
                    row["AuditResult"] = AuditResult;
                    return false;
                }


                if (!string.IsNullOrWhiteSpace(errormsg))
                {
                    row["ErrorType"] = ErrorType.Warning;
                    Warning += errormsg;
                    row["Warning"] = Warning;
                }
            }
            return true;
        }
        /// <summary>
        /// 订单库存检核............
        /// </summary>
        /// <param name="rows"></param>
        private void CheckStockBit(bool noInv, DataRow[] rows)
        {
            // A noInv of true skips every stock check. Audit calls this with false.
            if (noInv) return;

            // Rows without a stock ID are left out here, and Audit later rejects them for an empty
            // outbound warehouse. The rest are grouped by company, shop, stock and sale type, so
            // one check call covers many bills. Bills A and B on stock S1 plus C on S2 give two
            // calls, one with "A,B" and one with "C".
            var bills = rows.Where(c => !string.IsNullOrWhiteSpace(c["stockid"].ToString())).GroupBy(c => new
            {
                companyid = c["companyid"].ToString(),
                shopid =  c["shopid"].ToString(),
                stockid = c["stockid"].ToString() ,
                saletype =  c["saletype"].ToString(),
            }).ToList();

            foreach (var bill in bills)
            {
                var billnos=bill.Select(c => c["billno"].ToString()).ToArray();
                var companyid = bill.Key.companyid;
                var billno =string.Join(",", billnos) ;
                // Every group is checked as bill type BC_NetSalOrder, and the stock ID of the
                // group is passed as the check's StockID.
                var billtypeid = "BC_NetSalOrder";
                var storageid =bill.Key.stockid;
                DateTime startTime = DateTime.Now;

                // The group's bill numbers go in as one comma-joined BillNo. The result rows carry
                // a billno column, which splits them back per bill below.
                DataSet CheckBillDataForBitResult = CheckBillDataForBit(companyid, billno, billtypeid,
                        storageid, "");
                if (CheckBillDataForBitResult == null || CheckBillDataForBitResult.Tables.Count == 0)
                {
                    continue;
                }
                DataTable dticlist = CheckBillDataForBitResult.Tables[0];
                foreach (var billRow in bill)
                {
                    string BillNo= billRow["billno"].ToString();
                    string filter = string.Format(" billno='{0}' ", SqlText(BillNo));
                    // A failed check comes back as a one-column message table without billno; its
                    // message then applies to every bill of the group.
                    DataRow[] drstocks= dticlist.Columns.Contains("billno") ? dticlist.Select(filter) : dticlist.Select();
                    // A bill with no result rows is left untouched, so it passes the stock stage.
                    if (drstocks == null || drstocks.Length == 0) continue;
                    // Clone copies the tables' names and columns but no rows. Each bill therefore
                    // gets its own result with the same first table name, Pass included, holding
                    // only that bill's rows.
                    DataSet oneds = CheckBillDataForBitResult.Clone();
                    foreach (DataRow ndr in drstocks)
                    {
                        oneds.Tables[0].ImportRow(ndr);
                    }
                    var rtn = CheckStockSingle(billRow, noInv, companyid, oneds);
                    oneds.Clear();
                    oneds = null;
                }
            }

        }

        /// <summary>
        /// 对一批订单的自动审核
        /// </summary>
        /// <param name="companyid">公司ID</param>
        /// <param name="GetAllRows">待审核的订单</param>
        /// <param name="userid">当前用户ID</param>
        /// <param name="username">当前用户名称</param>
        /// <param name="ruleid">自动审核规则ID</param>
        /// <param name="setting">限购活动设置</param>
        /// <param name="isNotUpdate">是否不检查线上订单状态</param>
        private void Audit(string companyid, DataRow[] GetAllRows, string userid, string username,
            string ruleid, DataTable setting,string isNotUpdate="0")
        {

            // Audits one slice of order rows and writes every outcome into the rows themselves.
            // currentid and currenttime tag the whole slice in the log that SaveAuditSalLog
            // writes.
            Guid currentid = Guid.NewGuid();
            DateTime currenttime = System.DateTime.Now;


            {
                bool yigunoInv = false;


                // One database helper serves every query of this slice. The calculator built on it
                // is handed to each CheckOrderStatus call.
                var DBHelper = FrmBC.ErpDB.ErpAllInOneHelper.Instance();
                var caltor = new Maths.DalCalculate(companyid, DBHelper);



                // These Sys_ParameterDetail lookups are per-company switches. ExecuteScalar
                // returns null when a row is missing, which Convert.ToString reads as "". SysParaID
                // '0789' controls the payment-amount comparison: "0" turns it off, "2" only warns,
                // and any other value rejects.
                string getnoUpReportcompany = @"select d.SysParaValue from Sys_ParameterDetail d
                        where d.SysParaID = '0789' and d.CompanyID = '" + SqlText(companyid) + "'";

                var noUpReportcompany = DBHelper.ExecuteScalar<Object>(getnoUpReportcompany);

                // BC026 set to "1" adds a warning to orders whose TranType is "7". A missing row
                // or any other value adds no warning.
                string SysIsNotMsg = @"select d.SysParaValue from Sys_ParameterDetail d
                                        where d.SysParaCode = 'BC026'
                                         and d.CompanyID = '{0}'";
                var SysIsNotMsgIsc = DBHelper.ExecuteScalar<Object>(string.Format(SysIsNotMsg, SqlText(companyid)));

                // BC051 set to "1" adds a warning when any detail's RetailPrice differs from the
                // material's ErpRetailPrice.
                string IsCheckpriceForBitAudit = "SELECT d.SysParaValue FROM dbo.Sys_ParameterDetail d WHERE d.CompanyID='{0}' AND d.SysParaCode='BC051'";
                var IscheckpricestatusObject = DBHelper.ExecuteScalar<object>(string.Format(IsCheckpriceForBitAudit, SqlText(companyid)));

                // BC054 set to "1" turns off all three discount checks in the detail loop. A
                // missing row reads as "" and keeps them on.
                string CancalPresent = @" SELECT d.SysParaValue FROM dbo.Sys_ParameterDetail d WHERE d.CompanyID='{0}' AND d.SysParaCode='BC054'";
                var notCheckDiscountObject = DBHelper.ExecuteScalar<object>(string.Format(CancalPresent, SqlText(companyid)));
                var notCheckDiscount = Convert.ToString(notCheckDiscountObject) == "1";
                // isActivityRule stays false in this method, so every row must have BillStatus "0"
                // to pass the status check below.
                bool isActivityRule = false;

                DataRow[] rows = GetAllRows;

                if (rows == null || rows.Length == 0)
                    return;

                if (rows != null)
                {
                    // Results are reset before CheckStockBit runs. The stock errors it writes
                    // therefore survive into the per-row loop, which skips rows already marked
                    // Error.
                    foreach (var row in rows)
                    {
                        row["AuditResult"] = string.Empty;
                        row["ErrorType"] = ErrorType.IsTrue;
                        row["Warning"] = string.Empty;
                    }
                }

                // The material table is loaded once for the slice and released at the end.
                var allMaterial = GetMaterial();


                string ActBegin = string.Empty;
                string ActEnd = string.Empty;
                string ActNum = string.Empty;
                string NearDay = string.Empty;
                bool IsUseActi = false;
                // Only the first settings row counts. The limit check is used when ActNum is set
                // and at least one of ActBegin, ActEnd or NearDay is set. ActNum "2" with NearDay
                // "30" turns it on, and a blank ActNum turns it off whatever the dates are.
                if (setting != null && setting.Rows.Count > 0)
                {
                    var rowtempStting = setting.Rows[0];
                    ActBegin = rowtempStting["ActBegin"].ToString();
                    ActEnd = rowtempStting["ActEnd"].ToString();
                    ActNum = rowtempStting["ActNum"].ToString();
                    NearDay = rowtempStting["NearDay"].ToString();

                    if ((!string.IsNullOrWhiteSpace(ActBegin) ||
                        !string.IsNullOrWhiteSpace(ActEnd)
                        || !string.IsNullOrWhiteSpace(NearDay))
                        && !string.IsNullOrWhiteSpace(ActNum))
                    {
                        IsUseActi = true;
                    }

                }

                string isCheckInvNegative = @"
                        select d.SysParaValue from Sys_ParameterDetail d
                        where d.SysParaCode='BC019' and d.CompanyID = '{0}'
                        ";

                // BC019 set to "1" makes a refund reason mandatory on the non-gift details of
                // orders with SaleType "1".
                string isCheckInvNegativeVal = Convert.ToString(DBHelper.ExecuteScalar<object>(string.Format(isCheckInvNegative, SqlText(companyid))));


                int increment = 1;


                string scorersalcheck = @"
                        select d.SysParaValue from Sys_ParameterDetail d
                        where d.CompanyID = '{0}' and d.SysParaCode = '{1}'";

                scorersalcheck = string.Format(scorersalcheck, SqlText(companyid), "BC082");

                string isrefundtoapply = Convert.ToString(DBHelper.ExecuteScalar<object>(scorersalcheck));

                // Stock is checked for the whole slice before the per-row checks, so each row's
                // checks start with any stock error or warning already in place.
                CheckStockBit(false, rows);
                foreach (DataRow row in rows)
                {

                    // Each row has its own try. An exception marks that row Error, with the
                    // exception text replacing AuditResult, and the loop goes on to the next row.
                    try
                    {
                        increment++;
                        string billno = row.Field<string>("BillNo");
                        string sellcode = row.Field<string>("SellCode");
                        string shopid = row.Field<string>("ShopID");
                        string modifydtm = row["ModifyDTM"].ToString();


                        // AuditResult and Warning are copied locally, appended to and written
                        // back. A row's messages therefore build up as ;-separated text, for
                        // example ";出库仓不能为空!".
                        string AuditResult = row["AuditResult"].ToString();
                        string Warning = row["Warning"].ToString();
                        string errormsg = string.Empty;

                        string OnlineType = row["OnlineType"].ToString();
                        //买家手机

                        string BuyerMobileTel = row["BuyerMobileTel"].ToString();
                        //买家座机

                        string BuyerTel = row["BuyerTel"].ToString();


                        //收货人姓名及地址

                        string ConsigneeName = row["ConsigneeName"].ToString();

                        string Address = row["Address"].ToString();
                        string Province = row["Province"].ToString();
                        string City = row["City"].ToString();
                        string Area = row["Area"].ToString();

                        string billdate = row["billdate"].ToString();
                        string saletype = row["saletype"].ToString().Trim();

                        // existReturn is true when ReturnStockID is empty or "0". An order with
                        // SaleType "1" and no real return warehouse is rejected before its stock
                        // result is looked at.
                        bool existReturn = row["ReturnStockID"].ToString() == string.Empty ||
                                row["ReturnStockID"].ToString() == "0" ? true : false;

                        if (saletype == "1" && existReturn)
                        {
                            row["ErrorType"] = ErrorType.Error;
                            AuditResult += ";退换货订单审核时，退货仓不能为空!";
                            row["AuditResult"] = AuditResult;
                            continue;
                        }


                        // Rows already marked Error, for example by the stock check, are skipped
                        // without further checks.
                        int errortype = Convert.ToInt32(row["ErrorType"]);

                        if (errortype == ErrorType.Error)
                        {
                            continue;
                        }

                        // IsReturnOrder starts true only for an OnlineType "4" row whose
                        // IsReturnOrder column reads True. The detail loop can set it later.
                        bool IsReturnOrder = row["IsReturnOrder"].ToString() == "True" && OnlineType == "4";


                        // The BillStatus loaded with the slice is kept, to compare against a fresh
                        // read just before submission.
                        string billstatus = row["BillStatus"].ToString();

                        if (!isActivityRule)
                            if (billstatus != "0")
                            {
                                row["ErrorType"] = ErrorType.Error;
                                AuditResult += ";批量审核只能选择未送审的订单!";
                                row["AuditResult"] = AuditResult;
                                continue;
                            }

                        // Suspended orders and orders flagged SendEdiLock are rejected before any
                        // further database lookup is made for them.
                        bool islock = FacPUB.PUBPublic.ConvertToBool(row["IsLock"]);
                        if (islock)
                        {
                            row["ErrorType"] = ErrorType.Error;
                            AuditResult += ";该单据已被挂起，不能审核!";
                            row["AuditResult"] = AuditResult;
                            continue;
                        }


                        bool isSendEdiLock = FacPUB.PUBPublic.ConvertToBool(row["SendEdiLock"]);
                        if (isSendEdiLock)
                        {
                            row["ErrorType"] = ErrorType.Error;
                            AuditResult += ";该订单正在发送给第三方物流，请稍后尝试审核!";
                            row["AuditResult"] = AuditResult;
                            continue;
                        }

                        string ReturnStockID_d = row["ReturnStockID"].ToString();
                        // A SaleType "1" order also needs a non-blank ReturnStockID.
                        if (row["SaleType"].ToString() == "1")
                            if (string.IsNullOrWhiteSpace(ReturnStockID_d))
                            {
                                row["ErrorType"] = ErrorType.Error;
                                AuditResult += ";退货仓不能为空!";
                                row["AuditResult"] = AuditResult;
                                continue;
                            }
                        // The required-field checks below run in a fixed order. The first empty
                        // field decides the single error message for the row.
                        string StockID_d = row["StockID"].ToString();
                        if (string.IsNullOrWhiteSpace(StockID_d))
                        {
                            row["ErrorType"] = ErrorType.Error;
                            AuditResult += ";出库仓不能为空!";
                            row["AuditResult"] = AuditResult;
                            continue;
                        }
                        string PersonnelID = row["PersonnelID"].ToString();
                        if (string.IsNullOrWhiteSpace(PersonnelID))
                        {
                            row["ErrorType"] = ErrorType.Error;
                            AuditResult += ";营业员不能为空!";
                            row["AuditResult"] = AuditResult;
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(billno))
                        {
                            row["ErrorType"] = ErrorType.Error;
                            AuditResult += ";订单号不能为空!";
                            row["AuditResult"] = AuditResult;
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(row["BillDate"].ToString()))
                        {
                            row["ErrorType"] = ErrorType.Error;
                            AuditResult += ";开单日期不能为空!";
                            row["AuditResult"] = AuditResult;
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(row["VendCustID"].ToString()))
                        {
                            row["ErrorType"] = ErrorType.Error;
                            AuditResult += "物流公司不能为空！";
                            row["AuditResult"] = AuditResult;
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(row["ConsigneeName"].ToString()))
                        {
                            row["ErrorType"] = ErrorType.Error;
                            AuditResult += ";收货人姓名不能为空!";
                            row["AuditResult"] = AuditResult;
                            continue;
                        }

                        // Either phone number is enough; only both blank fails.
                        if (string.IsNullOrWhiteSpace(row["BuyerTel"].ToString())
                            && string.IsNullOrWhiteSpace(row["BuyerMobileTel"].ToString()))
                        {
                            row["ErrorType"] = ErrorType.Error;
                            AuditResult += ";买家座机和买家手机不能同时为空!";
                            row["AuditResult"] = AuditResult;
                            continue;
                        }

                        // The province, city and 1000-byte remark limits apply only to OnlineType
                        // "0" orders. The byte count uses UTF-16, two bytes per character for most
                        // text, so the limit is about 500 such characters.
                        if (OnlineType == "0")
                        {

                            if (string.IsNullOrWhiteSpace(row["Province"].ToString()))
                            {
                                row["ErrorType"] = ErrorType.Error;
                                AuditResult += ";省不能为空！";
                                row["AuditResult"] = AuditResult;
                                continue;

                            }
                            if (string.IsNullOrWhiteSpace(row["City"].ToString()))
                            {
                                row["ErrorType"] = ErrorType.Error;
                                AuditResult += ";城市不能为空！";
                                row["AuditResult"] = AuditResult;
                                continue;
                            }


                            string remark = row["SellRemark"].ToString();
                            if (!string.IsNullOrWhiteSpace(remark))
                            {
                                if (System.Text.Encoding.Unicode.GetByteCount(remark) > 1000)
                                {
                                    row["ErrorType"] = ErrorType.Error;
                                    AuditResult += ";备注最大字节长度不能超过1000!";
                                    row["AuditResult"] = AuditResult;
                                    continue;
                                }
                            }
                        }

                        // In this query, {0} is the bill number and {1} is the company, and the
                        // arguments are given in that order.
                        string checkOrderif0 = "select p.ExpressType,p.O2OShopID From BC_Sal_OrderMaster p where  p.companyid='{1}' and p.billno = '{0}' ";
                        DataTable dt = DBHelper.ExecutQuery(string.Format(checkOrderif0, SqlText(billno), SqlText(companyid)));
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            DataTable dtorder = dt;
                            // An ExpressType of abholung or shop also needs an O2OShopID on the
                            // stored order. An order not found by this query skips the check.
                            if (dtorder.Rows[0]["ExpressType"].ToString() == "abholung"
                               || dtorder.Rows[0]["ExpressType"].ToString() == "shop"
                                )
                            {
                                if (string.IsNullOrWhiteSpace(dtorder.Rows[0]["O2OShopID"].ToString()))
                                {
                                    row["ErrorType"] = ErrorType.Error;
                                    AuditResult += ";配送店铺不能为空！";
                                    row["AuditResult"] = AuditResult;
                                    continue;
                                }
                            }
                        }


                        if (string.IsNullOrWhiteSpace(row["Address"].ToString()))
                        {
                            row["ErrorType"] = ErrorType.Error;
                            AuditResult += ";详细地址不能为空！";
                            row["AuditResult"] = AuditResult;
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(row["SendContact_ID"].ToString()))
                        {
                            row["ErrorType"] = ErrorType.Error;
                            AuditResult += ";卖家发货地址不能为空！";
                            row["AuditResult"] = AuditResult;
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(row["CancelContact_ID"].ToString()))
                        {
                            row["ErrorType"] = ErrorType.Error;
                            AuditResult += ";卖家退货地址不能为空！";
                            row["AuditResult"] = AuditResult;
                            continue;
                        }

                        // The limit check calls spBC_AuditRuleCheckByActi with the buyer's contact
                        // details and address. A non-integer ActNum or NearDay becomes SQL NULL. A
                        // returned code other than "0" rejects the row with the returned message,
                        // and any exception rejects it too.
                        if (IsUseActi)
                        {
                            try
                            {
                                int tempActNum = 0;
                                var isintActNum = int.TryParse(ActNum, out tempActNum);
                                int nearDayInt = 0;
                                var isnearDayint = int.TryParse(NearDay, out nearDayInt);

                                // Company, bill, rule, user, date and time values go through
                                // SqlText, and the buyer fields go through GetSafeString. All of
                                // them sit inside '...' or N'...' literals.
                                string checkActiSql = @"
	                        declare  @companyid VARCHAR(20)='" + SqlText(companyid) + @"',
	                         @billno VARCHAR(40)='" + SqlText(billno) + @"',
	                         @ruleid VARCHAR(20)='" + SqlText(ruleid) + @"',--自动审核规则
	                         @userid VARCHAR(20)='" + SqlText(userid) + @"',--用户ID
	                         @ActBegin VARCHAR(20)='" + SqlText(ActBegin) + @"',--活动开始时间 与nearday二选一
	                         @ActEnd VARCHAR(20)='" + SqlText(ActEnd) + @"',--活动结束时间 与nearday二选一
	                         @ActNum INT=" + (isintActNum ? tempActNum.ToString() : "NULL") + @",--限购次数
	                         @NearDay INT=" + (isnearDayint ? nearDayInt.ToString() : "NULL") + @",--活动近N天。与活动区间时间二选一
	                         @BuyerMobileTel NVARCHAR(60)=N'" + AbsJobRepositories.GetSafeString(BuyerMobileTel) + @"', --手机手码。
	                         @BuyerTel NVARCHAR(60)=N'" + AbsJobRepositories.GetSafeString(BuyerTel) + @"',--备用 。
	                         @ConsigneeName nvarchar(60)=N'" + AbsJobRepositories.GetSafeString(ConsigneeName) + @"',--收件人姓名。
	                         @Address nvarchar(250)=N'" + AbsJobRepositories.GetSafeString(Address) + @"', --地区
	                         @Province nvarchar(60)=N'" + AbsJobRepositories.GetSafeString(Province) + @"',
	                         @City nvarchar(60)=N'" + AbsJobRepositories.GetSafeString(City) + @"',
	                         @Area nvarchar(60)=N'" + AbsJobRepositories.GetSafeString(Area) + @"',
                             @billdate DATETIME=N'" + SqlText(billdate) + @"'
	                         EXECUTE spBC_AuditRuleCheckByActi  
                             @companyid ,
	                         @billno  ,
	                         @ruleid  ,
	                         @userid  ,
	                         @ActBegin  ,
	                         @ActEnd  ,
	                         @ActNum ,
	                         @NearDay,
	                         @BuyerMobileTel ,
	                         @BuyerTel ,
	                         @ConsigneeName ,
	                         @Address ,
	                         @Province ,
	                         @City ,
	                         @Area,
                             @billdate 
                        ";
                                var dt_checkActi = DBHelper.ExecutQuery(checkActiSql);

                                // An empty result passes the limit check.
                                if (dt_checkActi.Rows.Count > 0)
                                {

                                    string code = dt_checkActi.Rows[0]["code"].ToString();
                                    string actmsg = dt_checkActi.Rows[0]["msg"].ToString();
                                    if (code != "0")
                                    {
                                        row["ErrorType"] = ErrorType.Error;
                                        AuditResult += ";" + actmsg;
                                        row["AuditResult"] = AuditResult;
                                        continue;
                                    }
                                }
                            }
                            catch (Exception exactions)
                            {
                                row["ErrorType"] = ErrorType.Error;
                                AuditResult += ";检查限购活动出现异常！" + exactions.Message;
                                row["AuditResult"] = AuditResult;
                                continue;
                            }
                        }
                        string BuyerCode = row["BuyerCode"].ToString();
                        // spBC_AuditBillCheck lists this buyer's other bills. Any rows only add a
                        // warning that names them, for example ";当前买家还有其它单据未审核B1,B2".
                        string checkOrder = " execute spBC_AuditBillCheck '" + SqlText(companyid) + @"','" + SqlText(billno) + "','" + BuyerCode.Replace("'", "''") + "'";

                        DataTable tempdt = DBHelper.ExecutQuery(checkOrder);

                        if (tempdt != null && tempdt.Rows.Count > 0)
                        {

                            var otherBillNos = new List<string>();
                            foreach (DataRow other in tempdt.Rows)
                            {
                                otherBillNos.Add(other["billno"].ToString());
                            }
                            string otherbills = String.Join(",", otherBillNos);
                            row["ErrorType"] = ErrorType.Warning;
                            Warning += ";当前买家还有其它单据未审核" + otherbills;
                            row["Warning"] = Warning;
                        }

                        // Details are joined to the material parameter table, so each row carries
                        // ErpRetailPrice next to RetailPrice for the price comparison below.
                        string getOrderSql = @"      
                               select * ,
                               mp.RetailPrice AS ErpRetailPrice 
                               From BC_Sal_OrderDetail d WITH(NOLOCK)
                               left JOIN dbo.SD_Mat_MaterialParam mp  WITH(NOLOCK)
                               ON mp.CompanyID = d.CompanyID
                               AND mp.MaterialID = d.MaterialID
                               where d.companyid ='{1}' and  d.BillNo='{0}'  
                               ";
                        DataTable getOrders = DBHelper.ExecutQuery(string.Format(getOrderSql, SqlText(billno), SqlText(companyid)));

                        // noworktypestr and nosaletypestr decide which path checks the online
                        // state. noworktypestr holds OnlineType "0", "5" and "4", and
                        // nosaletypestr holds SourceType "0" and "5".
                        string[] noworktypestr = new string[] { "0", "5", "4" };

                        //不需要分销比对的销售类型
                        string[] nosaletypestr = new string[] { "0", "5" };

                        // These lists collect the refund and transaction states that the API
                        // reports for split shop bills. The refund count and the payment check
                        // after this block read them.
                        List<string> strOperstatus = new List<string>();
                        List<string> refandstatus = new List<string>();

                        // An isNotUpdate of "1" skips all online status and refund checks for this
                        // rule.
                        if (isNotUpdate != "1")
                        {
                            DataRow[] subOrders = null;


                            string billnos = String.Empty;
                            // Only orders with a ShopBillNo on the master row or on some detail
                            // are checked online.
                            if (billstatus == "0" || (billstatus == "3" && getOrders != null))
                            {
                                //拆分的单据
                                subOrders = getOrders.Select(" ShopBillNo > ''");
                                if (!string.IsNullOrWhiteSpace(row["ShopBillNo"].ToString()) ||
                                   subOrders.Length > 0
                                   )
                                {
                                    // billnos becomes one quoted bill, for example 'B1', which is
                                    // the form CheckOrderStatus receives.
                                    billnos = billnos + "'" + SqlText(row["BillNo"].ToString()) + "',";
                                    billnos = billnos.TrimEnd(',');
                                    if (billnos != string.Empty)
                                    {
                                        // CheckOrderStatus is used unless the SourceType is "0" or
                                        // "5" and the OnlineType is also "0", "5" or "4".
                                        // SourceType "0" with OnlineType "4" goes to the
                                        // per-shop-bill API branch. SourceType "1" with OnlineType
                                        // "4" goes to CheckOrderStatus.
                                        if (!nosaletypestr.Contains(row["SourceType"].ToString())
                                            || !noworktypestr.Contains(OnlineType)
                                            )
                                        {
                                            CheckOrderStatus comm_check =
                                              new BC.InterfaceLib.Repositories.CheckOrderStatus(companyid, billnos, null, DBHelper,
                                              caltor);
                                            // The check's message only adds a warning. The details
                                            // are read again afterward, so the later checks use
                                            // them as stored after the check.
                                            bool isPass = comm_check.Check();
                                            errormsg = comm_check.Msg;
                                            //处理特殊分单逻辑

                                            if (!string.IsNullOrWhiteSpace(errormsg))
                                            {
                                                row["ErrorType"] = ErrorType.Warning;
                                                Warning = Warning + ";" + errormsg;
                                                row["Warning"] = Warning;
                                            }
                                            //重新获取新的订单详细信息
                                            getOrders = DBHelper.ExecutQuery(string.Format(getOrderSql, SqlText(billno), SqlText(companyid)));

                                        }
                                        else
                                        {
                                            // Each split shop bill is queried through the platform
                                            // API, and its refund and transaction states are
                                            // gathered. A failed query does not stop the loop. Its
                                            // message is collected, and after the loop any failure
                                            // rejects the row with every collected message.
                                            var hkonlinetype = new OfficeLineSendRepositories(null, sellcode, OnlineType, companyid, shopid);
                                            bool isError = false;
                                            StringBuilder sberr = new StringBuilder();
                                            foreach (var dw in subOrders)
                                            {
                                                string shopBillno = dw["ShopBillNo"].ToString();
                                                //现在使用api进行查询
                                                var statersult = hkonlinetype.CheckedOrderStatus(shopBillno, userid);
                                                if (statersult == ExecuteState.Failure)
                                                {
                                                    isError = true;
                                                    sberr.Append(";订单下载出错，详细如下：");
                                                    sberr.Append(hkonlinetype.Msg);
                                                    continue;
                                                }
                                                // The states are added only after a successful
                                                // query, so a failed shop bill contributes none.
                                                refandstatus.AddRange(hkonlinetype.CurrentRefundStatus);
                                                strOperstatus.AddRange(hkonlinetype.CurrentTranStates);
                                            }

                                            if (isError)
                                            {
                                                row["ErrorType"] = ErrorType.Error;
                                                AuditResult += sberr.ToString();
                                                row["AuditResult"] = AuditResult;
                                                continue;
                                            }
                                        }
                                    }
                                }
                            }


                            bool isreturned = false;
                            // For OnlineType "0", "5" or "4", the refund count reads the API
                            // states. For other types it reads the detail RefundStatus column. On
                            // the CheckOrderStatus path no API states were gathered, so such an
                            // OnlineType counts 0 refunds.
                            isreturned = CheckIsRefund(getOrders, noworktypestr, refandstatus, OnlineType) > 0;
                            if (isreturned)
                            {
                                row["ErrorType"] = ErrorType.Warning;
                                Warning = Warning + ";出现退款!";
                                row["Warning"] = Warning;
                                //处理特殊分单逻辑
                                if (billnos != string.Empty)
                                {
                                    // After a refund is found, CheckOrderStatus runs again when
                                    // billnos is set, and its message is added as a further
                                    // warning.
                                    CheckOrderStatus comm_check =
                                        new BC.InterfaceLib.Repositories.CheckOrderStatus(companyid, billnos, null, DBHelper, caltor);
                                    bool isPass = comm_check.Check();
                                    errormsg = comm_check.Msg;
                                    //处理特殊分单逻辑

                                    if (!string.IsNullOrWhiteSpace(errormsg))
                                    {
                                        row["ErrorType"] = ErrorType.Warning;
                                        Warning = Warning + ";" + errormsg;
                                        row["Warning"] = Warning;
                                    }
                                }
                            }
                        }

                        // A TranType of "7" with BC026 set to "1" only adds a warning and never
                        // rejects.
                        if (row["TranType"].ToString() == "7")
                        {
                            if (Convert.ToString(SysIsNotMsgIsc) == "1")
                            {
                                row["ErrorType"] = ErrorType.Warning;
                                Warning += ";货到付款订单!";
                                row["Warning"] = Warning;
                            }
                        }


                        string currentordsaletype = row["SaleType"].ToString();

                        // Detail checks stop at the first failing detail with break. That leaves
                        // only the detail loop, and the ErrorType test after the price warning is
                        // what stops the row.
                        foreach (DataRow odrow in getOrders.Rows)
                        {
                            string MaterialID = odrow.Field<string>("MaterialID");
                            if (string.IsNullOrWhiteSpace(MaterialID))
                            {
                                row["ErrorType"] = ErrorType.Error;
                                AuditResult += ";订单明细货品内码不能为空!";
                                row["AuditResult"] = AuditResult;
                                break;
                            }

                            //退货订单非赠品明细必须填写退款原因
                            if (currentordsaletype == "1")
                            {
                                // A missing refund reason rejects the order only when SaleType is
                                // "1", BC019 is "1" and the detail is not a gift.
                                if (isCheckInvNegativeVal == "1")
                                if (odrow["IsPresentGood"].ToString() != "True")
                                {
                                    if (string.IsNullOrWhiteSpace(odrow["OrderRefundFlgID"].ToString()))
                                    {
                                        row["ErrorType"] = ErrorType.Error;
                                        AuditResult += ";退款订单明细必须填写退款原因!";
                                        row["AuditResult"] = AuditResult;
                                        break;
                                    }
                                }
                            }
                            if (string.IsNullOrWhiteSpace(odrow["MaterialCode"].ToString()))
                            {
                                row["ErrorType"] = ErrorType.Error;
                                AuditResult += ";订单明细货品代码不能为空!";
                                row["AuditResult"] = AuditResult;
                                break;
                            }

                            if (string.IsNullOrWhiteSpace(odrow["MaterialShortName"].ToString()))
                            {
                                row["ErrorType"] = ErrorType.Error;
                                AuditResult += ";订单明细货品名称不能为空!";
                                row["AuditResult"] = AuditResult;
                                break;
                            }


                            //只需要检查货号和ID是否对应正确！
                            string theMaterialCode = odrow["MaterialCode"].ToString().Trim();
                            //判断货品ID是否在货品资料里存在 Begin!
                            string theMaterialID = odrow["MaterialID"].ToString().Trim();
                            // The code must exist in the material table, and then the ID must
                            // exist and map back to the same code. Code X with ID 7, where ID 7
                            // belongs to code Y, fails with the mismatch message.
                            List<string> where = new List<string>()
                                            {
                                            " and (MaterialCode = '" + FacPUB.FacPublic.ReplaceStr(theMaterialCode) + "')"
                                            };
                            var checkdt = GetMaterial(allMaterial, where);
                            if (checkdt != null && checkdt.Rows.Count > 0)
                            {
                                where.Clear();
                                where.Add(
                                    " and (MaterialID = '" + FacPUB.FacPublic.ReplaceStr(theMaterialID) + "')"
                                    );

                                checkdt = GetMaterial(allMaterial, where);
                                if (checkdt != null && checkdt.Rows.Count > 0)
                                {
                                    if (checkdt.Rows[0]["MaterialCode"].ToString().Trim() != theMaterialCode)
                                    {
                                        string msg = string.Format("货号[{0}]和货品ID[{1}]对应的货号不匹配!", theMaterialCode, theMaterialID);
                                        row["ErrorType"] = ErrorType.Error;
                                        AuditResult += ";" + msg;
                                        row["AuditResult"] = AuditResult;
                                        break;
                                    }
                                }
                                else
                                {
                                    string msg = "[" + theMaterialID + "] 货品ID不存在!";
                                    row["ErrorType"] = ErrorType.Error;
                                    AuditResult += ";" + msg;
                                    row["AuditResult"] = AuditResult;
                                    break;
                                }
                            }
                            else
                            {
                                string msg = "[" + theMaterialCode + "] 货号不存在！";
                                row["ErrorType"] = ErrorType.Error;
                                AuditResult += ";" + msg;
                                row["AuditResult"] = AuditResult;
                                break;
                            }

                            //判断货号是不是在货品表里存在 END
                            object orderqtyObj = odrow["Qty"];
                            // A null quantity counts as 0 and is rejected.
                            if (orderqtyObj == DBNull.Value) orderqtyObj = 0;
                            decimal orderqty = Convert.ToDecimal(orderqtyObj);
                            if (orderqty == 0)
                            {
                                row["ErrorType"] = ErrorType.Error;
                                AuditResult += ";货品数量不能为0!";
                                row["AuditResult"] = AuditResult;
                                break;
                            }


                            bool PresentGood = false;
                            // A null IsPresentGood counts as not a gift.
                            if (odrow["IsPresentGood"] != DBNull.Value)
                            {
                                PresentGood = Convert.ToBoolean(odrow["IsPresentGood"]);
                            }

                            // Any OnlineType "4" order counts as a return order from its first
                            // detail on. A SaleType "1" order whose source order has TranType "15"
                            // does too. A return order treats every detail as a gift for the
                            // discount checks, and the flag stays set for the payment-amount check
                            // after the loop.
                            if (!IsReturnOrder)
                            {
                                if (OnlineType == "4")
                                {
                                    IsReturnOrder = true;
                                }
                            }


                            if (currentordsaletype == "1")
                            {
                                string returnordertranyapeSql = @"select  om.TranType from BC_Sal_Returninfo  m
                                                        inner join BC_Sal_OrderMaster om on om.CompanyID= m.CompanyID and om.BillNo = m.SourceBillNo
                                                        where m.CompanyID='{0}' and
                                                         m.BillNo='{1}'";
                                var returnordertranyape = DBHelper.ExecuteScalar<Object>(string.Format(returnordertranyapeSql,
                                                SqlText(companyid), SqlText(billno)));
                                if (returnordertranyape != null && returnordertranyape.ToString() == "15")
                                {
                                    IsReturnOrder = true;
                                }
                            }

                            if (IsReturnOrder)
                            {
                                PresentGood = true;
                            }

                            decimal Discount = 0.0M;
                            if (odrow["Discount"] != DBNull.Value)
                            {
                                Discount = Convert.ToDecimal(odrow["Discount"]);
                            }
                            // With BC054 off, a detail of a non-return order that is not a gift
                            // fails at discount 0. Any non-gift fails at a discount of 0 or below,
                            // and a gift fails only below 0. A gift at -0.1 fails with 折扣不能小于0,
                            // and a gift at 0 passes.
                            if (!IsReturnOrder)

                            {
                                //非退货订单折扣为0的时候判断赠品
                                if (Discount == 0 && !PresentGood && !notCheckDiscount)
                                {
                                    row["ErrorType"] = ErrorType.Error;
                                    AuditResult += ";折扣不能为0!";
                                    row["AuditResult"] = AuditResult;
                                    break;
                                }
                            }

                            //普通订单折扣小于等于0的时候判断赠品,退货订单时折扣小于等于0.则判断是否是赠品
                            if (!PresentGood)
                            {
                                if (Discount <= 0 && !notCheckDiscount)
                                {
                                    row["ErrorType"] = ErrorType.Error;
                                    AuditResult += ";折扣不能小于等于0!";
                                    row["AuditResult"] = AuditResult;
                                    break;
                                }
                            }
                            else
                            {
                                if (Discount < 0 && !notCheckDiscount)
                                {
                                    row["ErrorType"] = ErrorType.Error;
                                    AuditResult += ";折扣不能小于0!";
                                    row["AuditResult"] = AuditResult;
                                    break;
                                }
                            }
                            //退货订单有些单据存在来源单情况
                            if (!string.IsNullOrWhiteSpace(odrow.Field<string>("SourceBillNo")))
                            {
                                // A detail with a SourceBillNo must have a quantity of 0 or less,
                                // and one without must have 0 or more. Zero was already rejected,
                                // so -1 with a source passes and -1 without one fails.
                                if (orderqty > 0)
                                {
                                    row["ErrorType"] = ErrorType.Error;
                                    AuditResult += ";订单退货有来源单的换货明细的数量不能大于0!";
                                    row["AuditResult"] = AuditResult;
                                    break;
                                }
                            }
                            else
                            {
                                if (orderqty < 0)
                                {
                                    row["ErrorType"] = ErrorType.Error;
                                    AuditResult += ";来源单的明细的数量不能小于0!";
                                    row["AuditResult"] = AuditResult;
                                    break;
                                }
                            }
                        }
                        //进行价格不是否一致的警告
                        if (Convert.ToString(IscheckpricestatusObject) == "1")
                        {
                            // The filter runs on the details read last, so after a
                            // CheckOrderStatus refresh it compares the refreshed prices. ISNULL
                            // makes a missing price count as 0.
                            var disagree = getOrders.Select(" ISNULL(RetailPrice,0)<>ISNULL(ErpRetailPrice,0)");
                            if (disagree != null && disagree.Length > 0)
                            {
                                row["ErrorType"] = ErrorType.Warning;
                                Warning += ";该订单线上线下价格不一致!";
                                row["Warning"] = Warning;
                            }
                        }
                        // This is the point where a detail failure stops the row. A row with only
                        // warnings goes on.
                        if (Convert.ToInt32(row["ErrorType"]) == ErrorType.Error) continue;

                        //检查并对线上数据进行无货品ID 判断............
                        string getsizeSql = @"       
                               select * From BC_Sal_OrderSize d
                               where d.companyid='{1}' and d.BillNo='{0}'";
                        DataTable getorderSizes = DBHelper.ExecutQuery(string.Format(getsizeSql, SqlText(billno), SqlText(companyid)));
                        bool ismaterialIDnull = false;
                        // Size rows are checked for a material ID separately from the order
                        // details. A single blank ID rejects the order.
                        foreach (DataRow odrow in getorderSizes.Rows)
                        {
                            string MaterialID = odrow.Field<string>("MaterialID");
                            if (string.IsNullOrWhiteSpace(MaterialID))
                            {
                                ismaterialIDnull = true;
                                break;
                            }
                        }
                        if (ismaterialIDnull)
                        {

                            row["ErrorType"] = ErrorType.Error;
                            AuditResult += ";尺码明细里的货品内码不能为空!";
                            row["AuditResult"] = AuditResult;
                            continue;
                        }


                        // Convert.ToDecimal of the text throws when PayAmount is empty, and the
                        // row's catch then marks it Error.
                        decimal oldpaymount = Convert.ToDecimal(row["PayAmount"].ToString());
                        object payamountbakup_i = row["PayAmountBakUp"];
                        //检查支付金额是否一致 
                        string theSourceType = row["SourceType"].ToString();
                        if (Convert.ToString(noUpReportcompany) != "0")
                        {
                            //拉单的
                            if (theSourceType == "0" || theSourceType == "5")
                            {
                                // For source types "0" and "5", a non-return order with no
                                // PayAmountBakUp is rejected. A return order with no backup has
                                // nothing to compare with and skips the amount check.
                                if (!IsReturnOrder)
                                {
                                    if (payamountbakup_i == DBNull.Value)
                                    {
                                        row["ErrorType"] = ErrorType.Error;
                                        AuditResult += ";由于该订单数据已久，请重新下载或检查订单!";
                                        row["AuditResult"] = AuditResult;
                                        continue;
                                    }
                                }

                                // With 0789 set to "2", PayAmount 99.00 against a backup of 100.00
                                // only warns, and DisplayNum prints both amounts. Any other value
                                // except "0" rejects the order.
                                if (payamountbakup_i != DBNull.Value && oldpaymount != Convert.ToDecimal(payamountbakup_i))
                                {
                                    if (Convert.ToString(noUpReportcompany) == "2")
                                    {
                                        row["ErrorType"] = ErrorType.Warning;
                                        Warning = Warning + ";订单结算金额与网上订单的实付金额不一样！" +
                                            "线上实付金额为:" + DisplayNum(Convert.ToDecimal(payamountbakup_i), 2) + ";当前系统结算金额为:" + DisplayNum(oldpaymount, 2);
                                        row["Warning"] = Warning;
                                    }
                                    else
                                    {
                                        row["ErrorType"] = ErrorType.Error;
                                        AuditResult += "订单结算金额与网上订单的实付金额不一样！请检查订单结算金额是否等于" + DisplayNum(Convert.ToDecimal(payamountbakup_i), 2);
                                        row["AuditResult"] = AuditResult;
                                        continue;
                                    }

                                }
                            }
                        }

                        // Orders with OnlineType "0", "5" or "4", or SourceType "0" or "5", use
                        // the transaction states gathered from the API, mapped through
                        // GetOperStatus, when there are any. Otherwise, and for all other orders,
                        // the row's OperStatus is used. A value of "0", "1" or "2" either way
                        // rejects the order as unpaid.
                        if (noworktypestr.Contains(OnlineType) ||
                            nosaletypestr.Contains(row["SourceType"].ToString())
                            )
                        {
                            if (strOperstatus.Count > 0)
                            {
                                bool isPay = false;
                                foreach (string s in strOperstatus)
                                {
                                    string fstate = string.Empty;
                                    fstate = EnumConverts.GetOperStatus(s);
                                    if (fstate == "0" || fstate == "1" || fstate == "2")
                                    {
                                        isPay = true;
                                        break;
                                    }
                                }
                                if (isPay)
                                {
                                    row["ErrorType"] = ErrorType.Error;
                                    AuditResult += ";没有付款的订单不能送审!";
                                    row["AuditResult"] = AuditResult;
                                    continue;
                                }
                            }
                            else
                            {
                                if (row["OperStatus"].ToString() == "0" ||
                                        row["OperStatus"].ToString() == "1" ||
                                        row["OperStatus"].ToString() == "2"
                                        )
                                {
                                    row["ErrorType"] = ErrorType.Error;
                                    AuditResult += ";没有付款的订单不能送审!";
                                    row["AuditResult"] = AuditResult;
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            if (row["OperStatus"].ToString() == "0" ||
                                        row["OperStatus"].ToString() == "1" ||
                                        row["OperStatus"].ToString() == "2"
                                        )
                            {
                                row["ErrorType"] = ErrorType.Error;
                                AuditResult += ";没有付款的订单不能送审!";
                                row["AuditResult"] = AuditResult;
                                continue;
                            }
                        }

                        //判断是否已经填写 收款信息
                        string receiptSql = @"select * From BC_Sal_OrderReceipt p where  p.companyid='{1}' and p.billno = '{0}' ";
                        // When receipts exist, their UseAmount sum must equal PayAmount. Receipts
                        // of 60 and 40 pass an order of 100, and a single receipt of 60 fails it.
                        // Compute returns DBNull when every UseAmount is null, which reads as ""
                        // and sums to 0.
                        DataTable receiptdt = DBHelper.ExecutQuery(string.Format(receiptSql, SqlText(billno), SqlText(companyid)));
                        if (receiptdt != null && receiptdt.Rows.Count > 0)
                        {
                            decimal totalpayamount = 0;
                            decimal orderPayAmount = 0;
                            string sum = string.Empty;
                            sum = receiptdt.Compute("Sum(UseAmount)", "").ToString();
                            if (sum != string.Empty)
                            {
                                totalpayamount = Convert.ToDecimal(sum);
                            }
                            orderPayAmount = Convert.ToDecimal(row["PayAmount"].ToString());
                            if (totalpayamount != orderPayAmount)
                            {
                                errormsg = string.Format("{0}必须等于{1}!", "结算金额", "收款信息金额");

                                row["ErrorType"] = ErrorType.Error;
                                AuditResult = AuditResult + ";" + errormsg;
                                row["AuditResult"] = AuditResult;
                                continue;
                            }
                        }
                        //判断订单状态是否已经被发生过变化
                        var getbillstatus = DBHelper.ExecuteScalar<Object>(
                            string.Format(@" select BillStatus from BC_Sal_OrderMaster m
                                      where m.CompanyID='{0}' and m.BillNo = '{1}'   ", SqlText(companyid), SqlText(billno)));
                        // The status is read again just before submission. A missing order, or a
                        // status different from the one loaded with the slice, rejects the row, so
                        // an order changed since the slice was read is not submitted.
                        if (getbillstatus == null || getbillstatus == DBNull.Value)
                        {
                            row["ErrorType"] = ErrorType.Error;
                            AuditResult += ";该订单不存在,可能被删除!";
                            row["AuditResult"] = AuditResult;
                            continue;
                        }

                        if (getbillstatus.ToString() != row["BillStatus"].ToString())
                        {
                            row["ErrorType"] = ErrorType.Error;
                            AuditResult += ";订单状态已经发生变化,不能审核!";
                            row["AuditResult"] = AuditResult;
                            continue;
                        }

                        string billtype = row["BillTypeID"].ToString();
                        if (yigunoInv)
                        {
                            string ss = row["ErrorType"].ToString();
                            if (ss == ErrorType.Warning.ToString())
                            {
                                row["ErrorType"] = ErrorType.Error;
                                AuditResult += ";警告的订单不审核!";
                                row["AuditResult"] = AuditResult;
                                continue;
                            }
                        }

                        //审核
                        string[] returnStr = 
                        {
                            companyid ,//公司ID
                            billno,//下载的线上单号
                           billtype,//单据类型
                            userid,//用户ID
                           "4",//审核状态
                            modifydtm//单据修改时间..........
                        };

                        // Submission is the last step. An empty Error table counts as success and
                        // sets ErrorType to AuditSuccess, and any message row marks the row Error
                        // with that message.
                        var dt_audit = AudiBit(returnStr);
                        if (dt_audit != null && dt_audit.Tables.Count > 0 && dt_audit.Tables[0].Rows.Count == 0)
                        {
                            // AuditSuccess replaces an earlier Warning type, but the warning text
                            // stays in Warning.
                            row["ErrorType"] = ErrorType.AuditSuccess;
                            AuditResult += ";审核成功!";
                            row["AuditResult"] = AuditResult;
                        }
                        else
                        {
                            row["ErrorType"] = ErrorType.Error;
                            AuditResult = AuditResult + ";审核失败!" + dt_audit.Tables[0].Rows[0]["Msg"].ToString();
                            row["AuditResult"] = AuditResult;
                        }

                        //获取订单的审核状态
                        string sql_0 = @"SELECT m.BillStatus FROM dbo.BC_Sal_OrderMaster m WHERE m.CompanyID = '{0}' AND m.BillNo='{1}'";

                        // The status after submission decides the follow-up. "1" or "4" for
                        // OnlineType "0" posts trade traces, and "4" for OnlineType "13" sends the
                        // refund status.
                        sql_0 = string.Format(sql_0, SqlText(companyid), SqlText(billno));
                        string billstatus_0 = DBHelper.ExecuteScalar<Object>(sql_0).ToString();
                        //如果这里是已生效并且是线上淘宝订单
                        if ((billstatus_0 == "1" || billstatus_0 == "4") && row["OnlineType"].ToString() == "0")
                        {
                            WriteTaoBaoOrderOnLineStatus(companyid, billno, username);
                        }

                        //已生效的官网订单回传退货状态
                        if (billstatus_0 == "4" && row["OnlineType"].ToString() == "13")
                        {
                            try
                            {
                                string warmsg = "";
                                // A warning returned from the refund update is added to the row.
                                // An exception there marks the row Error and replaces AuditResult.
                                SendBillStatusToBaoShen(username, companyid, row["OnlineType"].ToString(), billstatus_0, currentordsaletype, billno, out warmsg, false);
                                //检查是否出现预警
                                if (!string.IsNullOrWhiteSpace(warmsg))
                                {
                                    row["ErrorType"] = ErrorType.Warning;
                                    Warning = Warning + warmsg;
                                    row["Warning"] = Warning;
                                }
                            }
                            catch (Exception ex)
                            {
                                row["ErrorType"] = ErrorType.Error;
                                row["AuditResult"] = "执行批量审核的时候出现异常-->audit:" + ex.ToString();
                            }
                        }
                    }
                    catch (Exception exx)
                    {
                        // This replaces AuditResult rather than appending to it, so the earlier
                        // messages of the row are dropped.
                        row["ErrorType"] = ErrorType.Error;
                        row["AuditResult"] = "执行批量审核的时候出现异常-->audit:" + exx.Message;
                        Loger.WriteLog(exx);
                    }
                }




                //记录批日志
                DataTable dtls = rows[0].Table.Clone();
                // Every row of the slice, passed or not, is copied into a table with the orders'
                // columns and written in one batch with mode "1". rows is non-empty here, because
                // an empty slice returned earlier.
                foreach (DataRow row in rows)
                {
                    dtls.ImportRow(row);
                }

                WriteAuditBitSalLog("1", userid, dtls);

                string msg_m = "";
                // The failure note only goes to the console. Per-row reasons stay in AuditResult
                // and in both logs.
                var faiDatas = GetAllRows.Where(e => e["ErrorType"].ToString() == ErrorType.Error.ToString());
                if (faiDatas.Count() > 0)
                {
                    msg_m = "存在审核失败的订单，详情查看列表[审核结果]。";
                }
                //为了提升速度 将审核日志保存到这里
                SaveAuditSalLog(GetAllRows, currentid, currenttime, ruleid, userid);
                System.Console.WriteLine("已执行批量审核!" + msg_m);
                if (allMaterial != null)
                {
                    allMaterial.Dispose();
                    allMaterial = null;
                }

            }

        }

        /// <summary>
        /// 向官网接口回传退货单的退款状态
        /// </summary>
        /// <param name="username">当前用户名称</param>
        /// <param name="companyid">公司ID</param>
        /// <param name="online">线上平台类型</param>
        /// <param name="myBillStatus">订单状态</param>
        /// <param name="saletype">销售类型</param>
        /// <param name="billno">订单号</param>
        /// <param name="warmsg">接口返回的警告信息</param>
        /// <param name="isShowErrorMessage">是否显示错误信息</param>
        public static void SendBillStatusToBaoShen(string username, string companyid, object online, string myBillStatus,
            string saletype, string billno, out string warmsg, bool isShowErrorMessage = false)
        {
            // Sends the refund state of an audited return order to the store's order API, grouped
            // by refund number. It acts only when saletype is "1", myBillStatus is "4" and online
            // is "13". Any other call returns with warmsg empty.
            warmsg = "";
            if (saletype == "1" && myBillStatus == "4" && online.ToString() == "13")
            {
                string SqlgeRefundInfo = @" execute spBC_GetRefundInfo '{0}' ,'{1}' ";
                string SellCode = "";
                string ShopID = "";
                string RefundStatus = "";
                string ItemStatus = "";
                // Under that guard myBillStatus is "4", so RefundStatus and ItemStatus both become
                // "3". The other branches map statuses 1, 2, 3 and 8.
                if (myBillStatus == "4")
                {
                    RefundStatus = "3";
                }
                else if (myBillStatus == "1" || myBillStatus == "2")
                {
                    RefundStatus = "1";
                }
                else if (myBillStatus == "8" || myBillStatus == "3")
                {
                    RefundStatus = "2";
                }

                if (myBillStatus == "1")
                {
                    ItemStatus = "1";
                }
                else if (myBillStatus == "2" || myBillStatus == "4")
                {
                    ItemStatus = "3";
                }
                else if (myBillStatus == "3" || myBillStatus == "8")
                {
                    ItemStatus = "4";
                }

                // An empty refund result ends the call without any update.
                DataTable dtBaoRefund = Wordbook.ExecutQuery(string.Format(SqlgeRefundInfo, SqlText(companyid), SqlText(billno)));
                if (dtBaoRefund == null || dtBaoRefund.Rows.Count == 0)
                {
                    return;
                }
                // Rows are grouped by refundNo. The first row of the first group supplies SellCode
                // and ShopID for one API client, which all groups share, and a blank ShopID ends
                // the call with no update.
                var orders = from DataRow c in dtBaoRefund.AsEnumerable()
                             group c by c["refundNo"].ToString() into x1
                             select x1;
                if (orders.Count() > 0)
                {
                    var orders_flag = orders.FirstOrDefault();
                    if (orders_flag.Count() > 0)
                    {
                        var fstOrder_flag = orders_flag.FirstOrDefault();
                        SellCode = fstOrder_flag["SellCode"].ToString();
                        ShopID = fstOrder_flag["ShopID"].ToString();
                    }
                }
                if (string.IsNullOrWhiteSpace(ShopID))
                {
                    return;
                }
                OrderBaoShenAPI BaoSheng = new OrderBaoShenAPI(companyid, SellCode, ShopID);
                //循环传输
                foreach (var refundGroup in orders)
                {
                    // A group with a blank refund number is skipped and sends nothing.
                    if (string.IsNullOrWhiteSpace(refundGroup.Key))
                    {
                        //不允许空
                        continue;
                    }
                    // Rows with a positive PayAmount are skipped completely, and null amounts add
                    // nothing. A row with a blank erpCode still adds its amount but no item. For
                    // example, -30 with code A, -20 with no code and 10 with code B send amounts
                    // 50 with one item, A.
                    decimal amounts = 0;
                    List<RefundItem> refunds = new List<RefundItem>();
                    foreach (DataRow dr1 in refundGroup)
                    {
                        object payamout = dr1["PayAmount"];
                        if (payamout != DBNull.Value)
                        {
                            decimal temp = Convert.ToDecimal(dr1["PayAmount"]);
                            //售后的金额取负数
                            if (temp > 0)
                            {
                                continue;
                            }
                            amounts += temp;
                        }
                        string erpcode = dr1["erpCode"].ToString();
                        if (string.IsNullOrWhiteSpace(erpcode))
                        {
                            continue;
                        }

                        refunds.Add(new RefundItem()
                        {
                            erpCode = erpcode,
                            exchangeCarrierCode = "",
                            exchangeCarrierName = "",
                            itemStatus = ItemStatus,
                        });
                    }
                    //调用接口回传退款状态
                    var response = BaoSheng.updateRefundStatus(new BaoShengSDK.Request.updateRefundStatusRequestBody
                    {
                        amounts = Math.Abs(amounts),
                        refundStatus = RefundStatus,
                        refundNo = refundGroup.Key,//退单号
                        refundItems = refunds.ToArray(),
                        memo = "由示例科技:" + username + ",修改状态。修改时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    });

                    // A failed update sets warmsg and the loop continues. When several groups
                    // fail, warmsg keeps the message of the last failing group.
                    if (response.IsError)
                    {
                        string warnmsg = "";
                        if (response.head != null)
                        {
                            warnmsg = response.head.message;
                        }

                        warmsg = "调用宝胜官网接口出现错误：" + warnmsg;
                    }

                }

            }


        }

        /// <summary>
        /// 保存审核Log
        /// </summary>
        /// <param name="bills"></param>
        /// <param name="id"></param>
        /// <param name="start"></param>
        public void SaveAuditSalLog(DataRow[] bills, Guid currentid, DateTime start, string RuleID, string audituserid)
        {
            // Writes one audit log row per order of the slice. Each row becomes an INSERT into
            // #BC_Log_AuditSal, the CREATE TABLE is put first, and spBC_UpdateNotAuditReason runs
            // after all the inserts. currentid, start and the shared end time tie the rows of one
            // slice together. A failure is logged and does not change any audit result.
            List<string> saveScripts = new List<string>();
            DateTime endtime = System.DateTime.Now;
            string insertsql = "INSERT INTO #BC_Log_AuditSal"
                         + @"           ([CompanyID]
           ,[BillNo]
           ,[ShopID]
           ,[AuditResult]
           ,[ErrorType]
           ,[Warning]
           ,[AddDtm]
           ,[CurrentID]
           ,[RuleID]
           ,[StartDTM]
           ,[EndDTM]
           ,[AuditUserID]
           ,[SalModifyDTM])
     VALUES
           ('{0}'
           ,'{1}'
           ,'{2}'
           ,'{3}'
           ,'{4}'
           ,'{5}'
           ,getdate()
           ,'{6}'
           ,'{7}'
           ,'{8}'
           ,'{9}'
           ,'{10}'
           ,'{11}')";

            foreach (var row in bills)
            {
                var companyid = row["CompanyID"].ToString();
                var billno = row["BillNo"].ToString();
                var shopid = row["ShopID"].ToString();
                var AuditResult = row["AuditResult"].ToString();
                var ErrorType = row["ErrorType"].ToString();
                var Warning = row["Warning"].ToString();
                if (AuditResult != null && AuditResult.Length > 1000)
                {
                    // The value is cut to 1000 characters, to match the nvarchar(1000) columns,
                    // before its quotes are doubled, so a cut never splits a doubled quote.
                    AuditResult = AuditResult.Substring(0, 1000);
                }
                if (AuditResult != null && AuditResult != "")
                {
                    // AuditResult and Warning are quote-doubled here and passed to string.Format
                    // as they are, while the other text values go through SqlText.
                    AuditResult = AuditResult.Replace("'", "''");
                }
                if (Warning != null && Warning.Length > 1000)
                {
                    Warning = Warning.Substring(0, 1000);
                }
                if (Warning != null && Warning != "")
                {
                    Warning = Warning.Replace("'", "''");
                }

                var modifydtm = row["ModifyDTM"].ToString();
                // Values fill placeholders {0} to {11} in column order. The bill's ModifyDTM goes
                // into SalModifyDTM, and AddDtm comes from getdate() on the server.
                var upscripts = string.Format(insertsql,
                    SqlText(companyid), //@p0---公司代码
                    SqlText(billno),//@p1--订单号
                    SqlText(shopid),//@p2--店铺ID
                    AuditResult,//@p3--审核结果
                    SqlText(ErrorType),//@p4--审核状态
                    Warning,//@p5--异常结果
                    currentid,
                    SqlText(RuleID),
                    start,//StartDTM
                    endtime,//EndDTM
                    SqlText(audituserid),
                    SqlText(modifydtm)//订单的修改时间
                    );
                saveScripts.Add(upscripts);
            }
            // With no rows, nothing is sent and the temp table is never created.
            if (saveScripts.Count > 0)
            {
                try
                {
                    //先创建临时表
                    string createtable = @"
                    CREATE  TABLE #BC_Log_AuditSal(
	                    [CompanyID] varchar(10) NULL,
	                    [BillNo] [varchar](40) NULL,
	                    [ShopID] varchar(20) NULL,
	                    [AuditResult] [nvarchar](1000) NULL,
	                    [ErrorType] [int] NULL,
	                    [Warning] [nvarchar](1000) NULL,
	                    [AddDtm] [datetime] NULL,
	                    [CurrentID] [uniqueidentifier] NULL,
	                    [RuleID] varchar(20) NULL,
	                    [StartDTM] [datetime] NULL,
	                    [EndDTM] [datetime] NULL,
	                    [AuditUserID] varchar(20) NULL,
	                    [SalModifyDTM] [datetime] NULL
                    ) 
                    ";
                    saveScripts.Insert(0, createtable);

                    PUBEspecial.PostImportData(saveScripts, " execute spBC_UpdateNotAuditReason ");
                }
                catch (Exception ex)
                {
                    Loger.WriteLog(ex);
                    Console.WriteLine(ex.Message + ex.StackTrace);
                }
            }


        }

        /// <summary>
        /// 核心方法定义
        /// </summary>
        public override void Rund()
        {
            // Each cycle first checks IsDbaActive, and while it reports true the loop checks again
            // every 500 ms. Otherwise it runs RundSalOrderOther, the stock rule pass for this
            // filter and UpdateRow, in that order, then waits two minutes. Setting _IsRund.IsRund
            // to false ends the loop only after the current step and the wait.
            while (_IsRund.IsRund)
            {
                try
                {
                    //判断是否处于备份还原.... 
                    if (IsDbaActive())
                    {
                        Thread.Sleep(500);
                        continue;
                    }

                    DateTime getstartautoaudittime = System.DateTime.Now;
                    // getstartautoaudittime is passed by ref, so RundSalOrderOther can change it.
                    // This method does not read it afterward.
                    SalOrderOtherDataCenter.RundSalOrderOther(ref getstartautoaudittime, true);

                    StockRuleSettingForCheckInvDataCenter.RundStockRuleSettingForAudit(OnlineTypeFilter);
                    UpdateRow();
                    Thread.Sleep(TimeSpan.FromMinutes(2));

                }
                catch (Exception ex)
                {
                    // An exception in any step is logged, and the loop waits one second before
                    // starting the cycle again from the IsDbaActive check.
                    Console.WriteLine(ex.Message + ex.StackTrace);
                    Loger.WriteLog(ex);
                    Thread.Sleep(1000);
                }
            }


        }
    }
}
