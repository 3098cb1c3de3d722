/*
 * Periodically rebalances stock for every company that has automatic stock adjustment enabled. The
 * worker loop stamps LastModify, skips work while IsDbaActive reports the maintenance window, and
 * otherwise calls UpdateRow every two seconds. UpdateRow refreshes database and session
 * information, loads a multi-table result from spBC_Inv_AutoResetUpdateRowShopGet, splits it per
 * company and runs SumOnlineAllQty on each slice.
 */
using BC.InterfaceLib.Repositories;
using FrmBCApi;
using FrmBCApi.DBInfo;
using System;
using System.Linq;
using System.Threading;
using System.Data;
using FacPUB;
using FrmBC.ErpDB;
using FrmBCApi.Event;

namespace DordaNia
{
    /// <summary>
    /// 自动调配库存服务
    /// </summary>
    public class AutoReSetStockDataCenter : AbsDataCenter
    {
      

        private Thread _main = null;

        public AutoReSetStockDataCenter() {
            Name = "自动调配库存" + "线程";
            Type = 0;
        }

        public override void Start(ref DataCenterPara IsRund)
        {
            this._IsRund = IsRund;
            _main = new Thread(new ThreadStart(Rund));
            _main.IsBackground = true;
            _main.Start();
        }

        public override void Stop() {
            _main.Abort();
            _main = null;
        }

        static JobCallBackHandle _callBackHadle;


        public override void Rund()
        {
            Console.WriteLine(Name + "已经启动！");
          
            while (this._IsRund.IsRund)
            {
                try
                {
                    LastModify = DateTime.Now;//时间府置
                    ///调用测DBA资料时间,禁止同步内容
                    if (IsDbaActive()) {
                        // The short sleep keeps the loop polling, so work resumes within about
                        // half a second after the window ends, and the loop can also exit once
                        // IsRund turns false.
                        Thread.Sleep(500);
                        continue; ///停止同步
                    }

                    UpdateRow();
                    Thread.Sleep(TimeSpan.FromSeconds(2));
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

        private void UpdateRow()
        {
            //数据库切换 以及扫描 
            Service1.UpdateDbInfo(false);
            //以公用的session为准.
            FrmBCApi.AbsAPI.UpdateSessionsStatic();
            //查有多个公司有自动调库存
            DataSet listAutoReSetShop = Wordbook.ExecutQueryForDS(@" execute spBC_Inv_AutoResetUpdateRowShopGet  ");
            if (listAutoReSetShop==null || listAutoReSetShop.Tables[0].Rows.Count==0)
            {
                Loger.WriteQueueLog("没有可用于调整库存的店铺！");
                return;

            }

            
            // The first table lists the companies and each row gives one pass, so a company listed
            // twice is processed twice.
            foreach (DataRow datarow in listAutoReSetShop.Tables[0].Rows)
            {

                //准备数据.
                 string comid = datarow["companyid"].ToString();
                 DataSet dsSource = new DataSet();
                 foreach (DataTable table in listAutoReSetShop.Tables)
                {
                    // Clone copies only the schema, and the rows whose companyid matches are then
                    // imported, so every table in dsSource holds just this company's rows. Each
                    // table in the result must have a companyid column, or Select throws.
                    DataTable tablenew = table.Clone();
                    dsSource.Tables.Add(tablenew);
                    DataRow[] datarows = table.Select(string.Format("companyid='{0}'", comid));
                    foreach (DataRow datarownew in datarows)
                    {
                        tablenew.ImportRow(datarownew);
                    }
                }


                // The same helper is passed both to the constructor and to SumOnlineAllQty.
                BcDbHelper dbHelper = FrmBC.ErpDB.ErpAllInOneHelper.Instance();
                 AutoReSetStockResponse resAutoReSet = new AutoReSetStockResponse(dsSource,comid, dbHelper);
                 resAutoReSet.IsWindowsService = true;
                 resAutoReSet.CallBack = (o, f) => { Console.WriteLine(f.Msg); };
                //自动调配
                  resAutoReSet.SumOnlineAllQty(dbHelper);
                  if (dsSource != null) { dsSource.Clear(); dsSource = null; }
                  resAutoReSet = null;
            }


            if (listAutoReSetShop != null) { listAutoReSetShop.Clear(); listAutoReSetShop = null; }
        }



    }
}
