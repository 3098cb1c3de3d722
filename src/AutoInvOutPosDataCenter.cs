/*
 * Runs a background loop that turns pending pick-up records into POS sales slips. Every two
 * seconds PickUp_ToCreatePos reads the rows of SD_Inv_PickUp_ToCreatePos whose isCreate is null or
 * 0, runs spBC_NetOrderToPosSale for each one and flags the row as created. A failing row keeps
 * isCreate 0, stores the error in Remark and is picked up again on the next pass. Start and Stop
 * control the worker thread, whose loop ends once the shared IsRund flag turns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Data;
using FacPUB;

namespace DordaNia
{
    /// <summary>
    /// 自动出出库轧差单产生POS销售小票 服务
    /// </summary>
    public class AutoInvOutPosDataCenter : AbsDataCenter
    {

        private Thread Main = null;

        public AutoInvOutPosDataCenter()
        {
            this.Name = "出库异步产生POS服务线程";
        }



        public override void Rund()
        {
            Console.WriteLine("出库异步产生POS服务线程已经启动！");
            while (this._IsRund.IsRund)
            {
                try
                {
                    PickUp_ToCreatePos();
                    Thread.Sleep(TimeSpan.FromSeconds(2));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                    Loger.WriteLog(ex);
                    Loger.WriteQueueLog(ex.Message);
                }

            }
        }

        /// <summary>
        /// Doubles single quotes so a value fits inside a quoted SQL literal, e.g. it's becomes
        /// it''s; null becomes an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// 出库异步产生POS数据
        /// </summary>
        public  void PickUp_ToCreatePos()
        {
          string Sql =  @"SELECT CompanyID , UserID , BillNo   FROM SD_Inv_PickUp_ToCreatePos WHERE  ISNULL(isCreate,0) = 0		";
             DataTable dt = Wordbook.ExecutQuery(Sql);
             foreach (DataRow dr in dt.Rows)
             {
                 string CompanyID = dr["CompanyID"].ToString();
                 string UserID = dr["UserID"].ToString();
                 string BillNo = dr["BillNo"].ToString();
                 try
                 {
                     // Placeholders {0} to {3} are company, bill number, user and language. Each
                     // value is written into a quoted literal, so it passes through SqlText first,
                     // and the language is fixed to "CN".
                     string ExecSql = @"
  declare @RetVal Int = 0--返回值
declare @CompanyID Varchar(10) = '{0}'--公司ID
declare @BillNo varchar(40) = '{1}'
declare  @UserID Varchar(20) = '{2}'--用户ID
declare @FormLang Varchar(2) = '{3}'--客户端选用语种

EXECUTE spBC_NetOrderToPosSale
@RetVal  OUT, --返回值
@CompanyID, --公司ID
@BillNo,
@UserID, --用户ID
@FormLang--客户端选用语种
";
                     IList<string> ListSave = new List<string>();
                     ListSave.Add(string.Format(ExecSql, SqlText(CompanyID), SqlText(BillNo), SqlText(UserID), "CN"));
                     PUBEspecial.PostImportData(ListSave, "select 1");

                     // Marks the row done and copies OutBillNo from the sales order reached
                     // through the pick-up master's SourceBillNo. Because of the INNER JOINs, a
                     // row with no matching master or order is not updated and stays pending.
                     Sql = @"

UPDATE   a  SET  a.isCreate = 1 , a.ModifyDTM = GETDATE() ,a.OutBillNo =c.OutBillNo  from SD_Inv_PickUp_ToCreatePos  a 
INNER JOIN SD_Inv_PickUpMaster b ON a.CompanyID= b.CompanyID AND a.BillNO= b.BillNO
INNER JOIN dbo.BC_Sal_OrderMaster c ON b.CompanyID = c.CompanyID AND b.SourceBillNo = c.BillNo
WHERE a. CompanyID = '{0}' AND a.BillNo = '{1}'";

                     Wordbook.ExecutQuery(string.Format(Sql, SqlText(CompanyID), SqlText(BillNo)));

                 }
                 catch (Exception ex)
                 {
                     // An exception from this update escapes the foreach and is logged by Rund.
                     // Any later rows then wait for the next pass.
                     Sql = @"UPDATE   a  SET  a.isCreate = 0 , a.ModifyDTM = GETDATE() ,Remark = '{2}' from SD_Inv_PickUp_ToCreatePos  a 
WHERE a. CompanyID = '{0}' AND a.BillNo = '{1}'";

                     Wordbook.ExecutQuery(string.Format(Sql, SqlText(CompanyID), SqlText(BillNo), SqlText(ex.Message)));

                     Console.WriteLine(ex.Message);
                     Console.WriteLine(ex.StackTrace);
                     Loger.WriteLog(ex);
                     Loger.WriteQueueLog(ex.Message);
                 }

             }
        
        }


        public override void Start(ref DataCenterPara IsRund)
        {
            this._IsRund = IsRund;
            Main = new Thread(new ThreadStart(Rund));
            // A background thread does not keep the process alive once the foreground threads end.
            Main.IsBackground = true;
            Main.Start();
        }

        public override void Stop()
        {
            Main.Abort();
            Main = null;
        }
     
    }
}
