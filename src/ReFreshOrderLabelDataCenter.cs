/*
 * Runs a background loop that every 15 minutes finds recent order labels of rule type 2 and asks a
 * stored procedure to refresh each one. It groups those orders by company. For each company it
 * reads that company's account row, builds a connection string from it and stores it in the shared
 * SysParam state before any of that company's procedure calls. Each bill and stock pair then goes
 * to spBC_RefreshOrderLabel. When the call returns an empty result, the bill's rule-type-2 labels
 * are deleted and its LabelName is recomputed. Start must run before Stop, because Stop aborts the
 * thread that Start creates.
 */
using BC.InterfaceLib.Repositories;
using FacPUB;
using System;
using System.Data;
using System.Linq;
using System.Threading;

namespace DordaNia
{
    public class ReFreshOrderLabelDataCenter : AbsDataCenter
    {
        /// <summary>
        /// Worker thread created in Start and aborted and cleared in Stop, so Stop expects Start to
        /// have run first.
        /// </summary>
        Thread Main = null;

        public ReFreshOrderLabelDataCenter() {
            this.Name = "退换货订单生效后刷新可用库存标签服务线程";
        }

        public override void Rund()
        {
            Loger.WriteLog("退换货订单生效后刷新可用库存标签服务线程已经启动！");
            // The shared flag is checked once per pass, so after it is cleared the loop can still
            // sleep up to 15 minutes before it exits.
            while (_IsRund.IsRund)
            {
                try //频繁执行出的错误
                {
                    Console.WriteLine("退换货订单生效后刷新可用库存标签服务线程已经启动！15分钟");
                    RefreshOrderLabel();
                    Thread.Sleep(TimeSpan.FromSeconds(900)); //暂停15分钟后执行
                }
                catch (Exception exp)
                {
                    // An exception escapes before the 900-second sleep, so the next pass starts at
                    // once.
                    Console.WriteLine(exp.Message);
                    Console.WriteLine(exp.StackTrace);
                    Loger.WriteLog(exp);
                    Loger.WriteQueueLog(exp.Message);
                }
            }
        }
        public void RefreshOrderLabel() {
            // Returns one row per distinct company, bill and stock. The bill must carry a rule
            // type 2 label, have BillStatus 4 and SaleType 1, and a CheckDate no more than 15
            // calendar-day boundaries before today. NOLOCK means rows from uncommitted
            // transactions can be read.
            var sql = @"SELECT DISTINCT
        a.CompanyID ,
        a.BillNo ,
        b.StockID
FROM    dbo.BC_Sal_OrderLabel a WITH ( NOLOCK )
        INNER JOIN dbo.BC_Sal_OrderMaster b WITH ( NOLOCK ) ON a.CompanyID = b.CompanyID
                                                              AND a.BillNo = b.BillNo
WHERE   RuleType = 2
        AND b.BillStatus = 4
        AND SaleType = 1
        AND DATEDIFF(d, b.CheckDate, GETDATE()) <= 15	";


            DataTable dt = Wordbook.ExecutQuery(sql);
            DataView view = dt.DefaultView;
            // ToTable(true, "CompanyID") keeps only distinct company ids, so the account lookup
            // and connection setup run once per company even when dt has many rows for it.
            foreach (DataRow dr in view.ToTable(true, "CompanyID").Rows)
            {
                //查询订单详单
                SysParam.SelectDataType = SelectDataTypeEnum.CreateDataBase;  //设置不操作oltp数据库
                string companyid = dr["CompanyID"].ToString();
                sql = @"SELECT  cxkSrvName , CxkDBName , cxkUserName , CxkUserPwd  FROM Sys_Too_AccountMaster WHERE CompanyID = '{0}'";
                DataTable cxk = Wordbook.ExecutQuery(string.Format(sql, SqlText(companyid)));
                // A company with no Sys_Too_AccountMaster row is skipped entirely, so its labels
                // stay in place until the bills fall out of the 15-day window.
                if (cxk.Rows.Count > 0)
                {
                    SysParam.SelectDataType = SelectDataTypeEnum.Crm;
                    DataRow cxkRow = cxk.Rows[0];
                    string server = cxkRow["cxkSrvName"].ToString();
                    string db = cxkRow["CxkDBName"].ToString();
                    string userId = cxkRow["cxkUserName"].ToString();
                    string pwd = cxkRow["CxkUserPwd"].ToString();
                    // SysParam is static state shared with the rest of the program. It is
                    // overwritten for each company, and after the loop it still holds the last
                    // company's values.
                    SysParam.OltpConnString = GetCXKConnectString(server, userId, pwd, db);   //使用查询库的连接字符串替换之前的连接字符串！
                    //判断是否可以链接成功查询库dba
                    bool _IsConnDbService = TestDBService(SysParam.OltpConnString);
                    // If the test connection fails, SelectDataType is set back to CreateDataBase.
                    // The procedure call below still passes SelectDataTypeEnum.Crm explicitly.
                    if (!_IsConnDbService)
                    {
                        Console.WriteLine("查询库配置有问题,切换换开单库！");
                        SysParam.SelectDataType = SelectDataTypeEnum.CreateDataBase;
                    }
                    // Picks this company's rows from the first query. A bill that appears with
                    // several StockIDs runs the procedure once per stock.
                    foreach (DataRow drp in dt.Select("CompanyID = '" + SqlText(companyid) + "'"))
                    {
                          sql = @"EXEC	dbo.spBC_RefreshOrderLabel 
                          @CompanyID = '{0}', --varchar(20)
                          @BillNo = '{1}', --varchar(40)
                          @StockID = '{2}' --varchar(20)
   ";
                        DataTable errmsg = Wordbook.ExecutQuery(SelectDataTypeEnum.Crm, string.Format(sql, SqlText(companyid), SqlText(drp["BillNo"]), SqlText(drp["StockID"])));
                        // Success means a non-null table with no rows. If the procedure returns
                        // even one message row, the labels are kept and the bill is tried again on
                        // the next pass while it stays in the window.
                        if (errmsg == null || errmsg.Rows.Count > 0)
                        {
                            continue;
                        }
                        else     //成功刷新
                        {
                            // The DELETE removes every rule type 2 label of the bill, not just one
                            // stock's. The UPDATE in the same batch then rebuilds LabelName
                            // through fn_BC_GetOrderLabelName from whatever labels remain.
                            sql = @" DELETE BC_Sal_OrderLabel WHERE CompanyID =  '{0}' AND BillNo = '{1}' AND RuleType = 2

         UPDATE m
        SET m.LabelName = dbo.fn_BC_GetOrderLabelName( '{0}',
                                                       '{1}')
        FROM dbo.BC_Sal_OrderMaster m WHERE m.CompanyID = '{0}'
                                                       AND m.BillNo = '{1}' ";
                            // Always targets CreateDataBase, whatever SysParam.SelectDataType was
                            // set to above.
                            Wordbook.ExecutSql(SelectDataTypeEnum.CreateDataBase, string.Format(sql, SqlText(companyid), SqlText(drp["BillNo"])));
                        }
                    }
                }
            }

            if (dt != null )
            {
                dt.Dispose();
                dt = null;
            }
        }

       
        public override void Start(ref DataCenterPara IsRund)
        {
            _IsRund = IsRund;
            Main = new Thread(new ThreadStart(Rund)); //中将监听线程的执行
            // As a background thread it does not keep the process alive when the foreground
            // threads end.
            Main.IsBackground = true;
            Main.Start();
        }

        public override void Stop()
        {
            Main.Abort();
            Main = null;
        }
        private static string GetCXKConnectString(string server, string userID, string pwd, string db)
        {
            string CxkConnString = string.Empty;
            try
            {
                // A null or empty server name yields an empty string without decoding the
                // password.
                if (string.IsNullOrEmpty(server))
                    return CxkConnString;
                string connType = "1";
                // The stored password is passed through Utility.EncryptAndUnEncrypt.DecodeStr
                // before use. An exception here or in GetConnStr is caught below and also yields
                // an empty string.
                pwd = Utility.EncryptAndUnEncrypt.DecodeStr(pwd);
                CxkConnString = GetConnStr(connType, server, db, userID, pwd);
            }
            catch
            {
                CxkConnString = string.Empty;
            }
            return CxkConnString;
        }
        public static string GetConnStr(string connectType, string strSource, string dataBase, string username, string psw)
        {
            string queryConnectionString = string.Empty;
            // A null strSource or dataBase throws on Trim. When called from GetCXKConnectString,
            // that exception is caught there and turned into an empty string.
            if ((strSource.Trim() == string.Empty) || (dataBase.Trim() == string.Empty))
            {
                return queryConnectionString;
            }
            // "0" builds a Windows-authentication string, "1" a user and password string, and any
            // other value returns the empty string.
            if (connectType == "0")
            {
                queryConnectionString = "Data Source={0};Initial Catalog={1};Pooling=true;Persist Security Info=True;Integrated Security = True;Max Pool Size = 100; Min Pool Size = {2};Timeout = {3} ";
                queryConnectionString = string.Format(queryConnectionString, new object[] { strSource, dataBase, SysParam.MinPoolSize.ToString(), SysParam.ConnectionTimeout });
            }
            else if (connectType == "1")
            {
                queryConnectionString = "Data Source={0};Initial Catalog={1};Pooling=true;Persist Security Info=True;User ID={2};Password={3};Max Pool Size = 100; Min Pool Size = {4};Timeout = {5} ";
                queryConnectionString = string.Format(queryConnectionString, new object[] { strSource, dataBase, username, psw, SysParam.MinPoolSize.ToString(), SysParam.ConnectionTimeout });
            }
            return queryConnectionString;
        }

        private static string SqlText(object value)
        {
            // Convert.ToString turns null into an empty string, and each single quote is doubled
            // for use inside a quoted SQL literal, so a'b becomes a''b.
            return Convert.ToString(value).Replace("'", "''");
        }
    }
}
