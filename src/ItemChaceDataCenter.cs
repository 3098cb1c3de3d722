/*
 * Keeps a per-shop item cache refreshed from a background thread. Start launches Rund, which,
 * while the shared DataCenterPara flag stays true, runs UpdateRow and then sleeps for one hour
 * when isNearDay is true or three hours otherwise. UpdateRow reads the usable shops that have
 * session credentials, keeps those matching OnLineTypeFilter, and runs one UpdateItemCacheResponse
 * download per shop. IsNewAddShop turns the isNearDay request off for any shop that has no cache
 * rows yet. Stop aborts the thread that Start created, so Start must have run first.
 */
using System;
using System.Linq;
using System.Threading;
using FrmBCApi.DBInfo;
using FacPUB;
using System.Data;
using BC.InterfaceLib.Repositories;
using FrmBCApi;
using System.Windows.Forms;
using FrmBC.ErpDB;
namespace DordaNia
{
    //商品缓存中心
    public class ItemChaceDataCenter : AbsDataCenter
    {
        #region 定义属性
        /// <summary>
        ///  是否每天同步
        /// </summary>
        private bool _isNearDay;
        /// <summary>
        /// 是否每天同步
        /// </summary>
        public bool isNearDay
        {
            get { return _isNearDay; }
            set { _isNearDay = value; }
        }

        /// <summary>
        /// DataTable.Select filter applied to the shop list in UpdateRow; an empty filter would
        /// select every row.
        /// </summary>
        private string _OnLineTypeFilter = string.Empty;
        public string OnLineTypeFilter
        {
            get { return _OnLineTypeFilter; }
            set { _OnLineTypeFilter = value; }
        }

        #endregion

        /// <summary>
        /// The worker thread, created by Start and cleared by Stop.
        /// </summary>
        private Thread _main = null;

        public ItemChaceDataCenter(string onlinetypeFilter)
        {
            Name = "同步商品缓存";
            // Defaults to the three-hour cycle; callers set isNearDay after construction and
            // before Start.
            isNearDay = false;
            OnLineTypeFilter = onlinetypeFilter;
        }
        public override void Start(ref DataCenterPara IsRund)
        {
            _IsRund = IsRund;
            _main = new Thread(new ThreadStart(Rund));
            // A background thread does not keep the process alive on exit.
            _main.IsBackground = true;
            _main.Start();
        }

        public override void Stop()
        {
            // Abort ends the thread even in the middle of an hours-long sleep, which clearing the
            // flag alone would not do. The abort is logged by the catch in Rund before the thread
            // ends.
            _main.Abort();
            _main = null;
        }
        public override void Rund()
        {
            System.Console.WriteLine(Name + "已经启动！");
            // The flag is checked once per pass, so after it is cleared the loop ends only when
            // the current sleep finishes.
            while (_IsRund.IsRund)
            {
                try
                {
                    // Refreshed at the start of every pass, including the 500 ms retry passes.
                    LastModify = DateTime.Now;
                    // While IsDbaActive reports true, the loop retries every 500 ms and does no
                    // sync.
                    if (IsDbaActive())
                    {
                        Thread.Sleep(500);
                        continue;
                    }
                    
                    UpdateRow();

                    if (isNearDay)
                    {
                        Thread.Sleep(TimeSpan.FromHours(1));
                    }
                    else
                    {
                        Thread.Sleep(TimeSpan.FromHours(3));
                    }
                }
                catch (Exception ex)
                {
                    // A failure anywhere in a pass is logged, and the next pass starts after one
                    // second rather than after the usual hours-long wait.
                    System.Console.WriteLine(ex.Message);
                    System.Console.WriteLine(ex.StackTrace);
                    Loger.WriteLog(ex);
                    Loger.WriteQueueLog(ex.Message);
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// 判断是否同步新的店铺返回真，过段时间就改为false
        /// </summary>
        /// <param name="companyid"></param>
        /// <param name="shopid"></param>
        public bool IsNewAddShop(string companyid, string shopid)
        {
            // Counts the cache rows for the company and shop; zero rows marks the shop as new.
            // Single quotes in both ids are doubled, and null ids become empty strings, before
            // they are formatted into the SQL text.
            string sql = @"  select count(1) as C from BC_Bas_MerchInfoCache i where i.CompanyID = '{0}' and i.ShopID = '{1}' ";
            object obj = Wordbook.ExecuteScalar<object>(string.Format(sql, (companyid ?? string.Empty).Replace("'", "''"), (shopid ?? string.Empty).Replace("'", "''")));
            int count = Convert.ToInt32(obj);
            return (count == 0);
        }


        /// <summary>
        /// 同步库存
        /// </summary>
        private void UpdateRow()
        {
            // Database info and sessions are refreshed on every pass before the shop list is read.
            Service1.UpdateDbInfo(false);
            
            FrmBCApi.AbsAPI.UpdateSessionsStatic();
            //只查询有接口的
            DataTable dt = Wordbook.ExecutQuery(
                                              @"select s.CompanyID,s.SellCode,s.OnlineType,s.ShopName,s.StockID,s.ShopID,sn.SessionKey,sn.Appkey,sn.AppSecret from Bas_Shop s
                                              inner join BC_Bas_Session sn on s.CompanyID = sn.CompanyID and s.ShopID = sn.ShopID
                                              where s.ShopType='1'
                                              and s.AllowUsed = '1'
                                              and s.CheckState= 1
										      and isnull( sn.AppSecret ,'')<>''
                                               and s.lan=0
                                                    ");

            // The query returns shops of every online type, and the split between workers happens
            // here: with "onlinetype=4" only rows whose OnlineType is 4 remain.
            DataRow[] rows = dt.Select(OnLineTypeFilter);

            // When no shop matches, the method logs and returns, and Rund still sleeps the full
            // interval.
            if (rows == null || rows.Length == 0)
            {
                Loger.WriteQueueLog("没有可用同步的店铺！");
                return;
            }
            foreach (DataRow row in rows)
            {
                string shopName = row.Field<string>("ShopName");
                Console.WriteLine("开始同步店铺:" + shopName + "缓存数据!");
                // A shop reached while IsDbaActive is true is skipped for this pass rather than
                // retried, so it waits until the next pass one or three hours later.
                if (IsDbaActive())
                {
                   Console.WriteLine("dba时间！！！");
                    Thread.Sleep(500);
                    continue;
                }

                string onlinetype = row["OnlineType"].ToString();
                string companyid = row.Field<string>("CompanyID");
                string shopid = row.Field<string>("ShopID");
                try
                {
                    // Per-shop copy of the flag, so forcing it off for a new shop leaves the
                    // worker's own isNearDay unchanged for the other shops.
                    bool isNearDay1 = isNearDay;
                    //新加入的不做近一天的同步                 
                    if (IsNewAddShop(companyid, shopid))
                    {
                        isNearDay1 = false;
                    }

                    string companyID = row.Field<string>("CompanyID");
                    string sellCode = row.Field<string>("SellCode");
                    // Fixed stock id, passed both to the constructor and as the only StockIDs
                    // entry.
                    string stockID = "0000";
                    BcDbHelper daldb = ErpAllInOneHelper.Instance();
                    UpdateItemCacheResponse invdownd = new UpdateItemCacheResponse(null, onlinetype, sellCode, companyID, shopid, shopName, stockID, daldb);
                    invdownd.isNearDay = isNearDay1;
                    invdownd.CompanyID = companyID;
                    invdownd.CallBack = JobCallBackHandle;
                    invdownd.CallBackException = CallBackException;
                    invdownd.StockIDs = new string[] { stockID };
                    invdownd.Pages = 0;
                    invdownd.UserType = "0";
                    invdownd.IsWindowsService = true;
                    invdownd.Downd();
                    invdownd = null;
                    Console.WriteLine("同步店铺结束:" + shopName);
                }
                catch (Exception ex)
                {
                    // A failing shop is logged, and the loop moves on to the next shop in the same
                    // pass.
                    Loger.WriteLog(ex);
                    Loger.WriteQueueLog(ex.Message);
                }
            }
        }

    }

}
