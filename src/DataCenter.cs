/*
 * Starts and stops a fixed set of background sync workers as one unit. Start passes the same
 * DataCenterPara object to every worker, and because it is a class, clearing its IsRund flag in
 * Stop reaches every worker loop that polls it. Most worker types are created twice, once with the
 * row filter "onlinetype<>4" and once with "onlinetype=4", so each pair splits one job between the
 * two groups of shops. Flags on a worker are set before its Start call, and Stop clears the shared
 * flag before stopping the workers one by one.
 */
using System;


namespace DordaNia
{
    public class DataCenterPara
    {
        
        public Guid CurrentID;
        /// <summary>
        /// Backing field for IsRund; worker loops such as the item cache one keep running only
        /// while this is true.
        /// </summary>
        private bool _IsRund;
        
        /// <summary>
        /// 是否运行
        /// </summary>
        public bool IsRund
        {
            get { return _IsRund; }
            set { _IsRund = value; }
        }
        
        private DateTime _StartDTM;
        
        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime StartDTM
        {
            get { return _StartDTM; }
            set { _StartDTM = value; }
        }
        
        private DateTime _EndDTM;
        
        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime EndDTM
        {
            get { return _EndDTM; }
            set { _EndDTM = value; }
        }
    }
    
    /// <summary>
    /// Coordinator only: its own Rund is empty, and all work happens on the workers held in the
    /// static fields below.
    /// </summary>
    public class DataCenter : AbsDataCenter
    {
        /// <summary>
        /// Every worker field is static, so these instances are shared by all DataCenter objects.
        /// The filter strings are DataTable.Select expressions on the OnlineType column: one worker
        /// of each pair gets the rows with online type 4 and the other gets the rest.
        /// </summary>
        private static BitAuditDataCenter bitauditSalMaster_cust = new BitAuditDataCenter("onlinetype<>4");
        private static BitAuditDataCenter bitauditSalMaster_jd = new BitAuditDataCenter("onlinetype=4");
        
        private static StockDataCenter stockcenter_cust = new StockDataCenter("onlinetype<>4");
        private static StockDataCenter stockcenter_jd = new StockDataCenter("onlinetype=4");

        /// <summary>
        /// The three OrderDataCenter pairs share one class and the same filters; they differ only
        /// in the flags Start sets on them before starting them.
        /// </summary>
        private static OrderDataCenter downdByPayOrder_cust = new OrderDataCenter("onlinetype<>4");
        private static OrderDataCenter downdByPayOrder_jd = new OrderDataCenter("onlinetype=4");
        private static OrderDataCenter ordercenter_cust = new OrderDataCenter("onlinetype<>4");
        private static OrderDataCenter ordercenter_jd = new OrderDataCenter("onlinetype=4");
        private static OrderDataCenter WaitSendOrderCenter_cust = new OrderDataCenter("onlinetype<>4");
        private static OrderDataCenter WaitSendOrderCenter_jd = new OrderDataCenter("onlinetype=4");

        private static ItemChaceDataCenter itemcachecenter_cust = new ItemChaceDataCenter("onlinetype<>4");
        private static ItemChaceDataCenter itemcachecenter_JD = new ItemChaceDataCenter("onlinetype=4");
        private static ItemChaceDataCenter timeitemcachecenter_cust = new ItemChaceDataCenter("onlinetype<>4");
        private static ItemChaceDataCenter timeitemcachecenter_JD = new ItemChaceDataCenter("onlinetype=4");
    
        /// <summary>
        /// The workers from here on are built without an online-type filter.
        /// </summary>
        private static AutoReSetStockDataCenter autoresetstock = new AutoReSetStockDataCenter();
        private static TmcDataCenter tmcdatacenter = new TmcDataCenter();
        private static RefundDataCenter refundcenter = new RefundDataCenter();
        private static RefAmountOrderToPosSaleAutuoDataCenter RefToPos = new RefAmountOrderToPosSaleAutuoDataCenter();
        private static SalOrderMasterBitConvertDataCenter salconvertcenter = new SalOrderMasterBitConvertDataCenter();
       
        private static StockRuleSettingForCheckInvDataCenter stockruleCenter = new StockRuleSettingForCheckInvDataCenter();
        private static AotuSalPosDataCenter aotusalpos = new AotuSalPosDataCenter();
        private static AotuRetSalPosDataCenter aotoretsalpos = new AotuRetSalPosDataCenter();
        private static AutoInvOutPosDataCenter autoinvoutpos = new AutoInvOutPosDataCenter();
        private static ReFreshOrderLabelDataCenter reFreshOrderLabel = new ReFreshOrderLabelDataCenter();


        public override void Start(ref DataCenterPara IsRund)
        {
            // Kept so that Stop can later clear the flag on this same object, which means Stop
            // relies on Start having run first.
            _IsRund = IsRund;
            //数据中心
            stockcenter_cust.Start(ref IsRund);
            stockcenter_jd.Start(ref IsRund);
            ordercenter_cust.Start(ref IsRund);
            ordercenter_jd.Start(ref IsRund);
            //缓存中心
            itemcachecenter_cust.isNearDay = false;
            // The flag is assigned before Start because the new worker thread reads it on its
            // first pass. With false this pair waits three hours between passes.
            itemcachecenter_cust.Start(ref IsRund);
            itemcachecenter_JD.isNearDay = false;
            itemcachecenter_JD.Start(ref IsRund);

            WaitSendOrderCenter_cust.SetOrderStatusWaitSend = true;
            WaitSendOrderCenter_cust.Start(ref IsRund);
            WaitSendOrderCenter_jd.SetOrderStatusWaitSend = true;
            WaitSendOrderCenter_jd.Start(ref IsRund);

            timeitemcachecenter_cust.isNearDay = true;
            // With isNearDay true this pair repeats every hour instead of every three hours.
            timeitemcachecenter_cust.Start(ref IsRund);
            timeitemcachecenter_JD.isNearDay = true;
            timeitemcachecenter_JD.Start(ref IsRund);
            downdByPayOrder_cust.SetOrderStatusWaitSend = true;
            downdByPayOrder_cust.downdByPayOrderByDate = true;
            downdByPayOrder_cust.Start(ref IsRund);
            downdByPayOrder_jd.SetOrderStatusWaitSend = true;
            downdByPayOrder_jd.downdByPayOrderByDate = true;
            downdByPayOrder_jd.Start(ref IsRund);

            //同步中心
            autoresetstock.Start(ref IsRund);
            tmcdatacenter.Start(ref IsRund);
			
			refundcenter.Start(ref IsRund);
			bitauditSalMaster_cust.Start(ref IsRund);
            bitauditSalMaster_jd.Start(ref IsRund);
            salconvertcenter.Start(ref IsRund);
            RefToPos.Start(ref IsRund);
            stockruleCenter.Start(ref IsRund);
            aotusalpos.Start(ref IsRund);
            reFreshOrderLabel.Start(ref IsRund);
            aotoretsalpos.Start(ref IsRund);
            autoinvoutpos.Start(ref IsRund);
        }
        public override void Stop()
        {
            // Cleared first so that every loop polling the shared object ends at its next check;
            // the item cache workers also abort their threads, which cuts short their long sleeps.
            _IsRund.IsRund = false;
            //数据中心
            stockcenter_cust.Stop();
            stockcenter_jd.Stop();
            ordercenter_cust.Stop();
            ordercenter_jd.Stop();
            //缓存中心
            itemcachecenter_cust.Stop();
            itemcachecenter_JD.Stop();

            WaitSendOrderCenter_cust.Stop();
            WaitSendOrderCenter_jd.Stop();

            timeitemcachecenter_cust.Stop();
            timeitemcachecenter_JD.Stop();
            downdByPayOrder_cust.Stop();
            downdByPayOrder_jd.Stop();
            //同步中心
            autoresetstock.Stop();
            tmcdatacenter.Stop();
            refundcenter.Stop();
            bitauditSalMaster_cust.Stop();
            bitauditSalMaster_jd.Stop();
            salconvertcenter.Stop();
            RefToPos.Stop();
            stockruleCenter.Stop();
            aotusalpos.Stop();
            reFreshOrderLabel.Stop();
            aotoretsalpos.Stop();
            autoinvoutpos.Stop();
        }

        /// <summary>
        /// Nothing to run here; Start only launches the workers.
        /// </summary>
        public override void Rund()
        {
        }

    }
}
