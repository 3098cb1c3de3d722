// 替身：厂商的 BC.InterfaceLib 库（作业仓储、计算基类），只含本项目调用的成员。
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BC.InterfaceLib.Maths;
using FrmBCApi.DBInfo;
using FrmBCApi.Event;
using FrmBCApi.TaoBaoAPI.Model;
using FacPUB;

namespace BC.InterfaceLib
{
    public enum BCDataCenterTypeEnum
    {
        Sal = 1,
        SalAotuPos = 8,
        SalForAutoStock = 9
    }
}

namespace BC.InterfaceLib.Maths
{
    /// <summary>
    /// 公司的小数位与舍入方式（C0005 金额位数、C0004 单价位数、C0007 舍入方式）。
    /// </summary>
    public abstract class CalculateBase
    {
        public int AmountDecimal { get; set; }
        public int PriceDecimal { get; set; }
        public int RoundMethod { get; set; }
        public abstract decimal FormatResult(decimal result, int digist, int roundMethod);
    }
}

namespace BC.InterfaceLib.Repositories
{
    /// <summary>
    /// 平台作业仓储的共用成员。
    /// </summary>
    public abstract class AbsJobRepositories
    {
        public string CompanyID { get; set; }
        public string ShopID { get; set; }
        public string ShopName { get; set; }
        public string OnlineType { get; set; }
        public string Nick { get; set; }
        public bool IsWindowsService { get; set; }
        public JobCallBackHandle CallBack { get; set; }
        public Action<object, string> CallBackException { get; set; }

        public virtual void Downd()
        {
            throw new NotSupportedException("电商平台不可用");
        }

        /// <summary>
        /// 进度经 CallBack 报给调用方。
        /// </summary>
        protected void Report(string msg)
        {
            if (CallBack != null) CallBack(this, new JobCallBackEventArgs { Msg = msg });
        }

        /// <summary>
        /// 放进 N'…' 字面量的值：单引号成对。
        /// </summary>
        public static string GetSafeString(string s)
        {
            return s == null ? string.Empty : s.Replace("'", "''");
        }
    }

    public class InventoryRepositories : AbsJobRepositories
    {
        public InventoryRepositories(object owner, string onlineType, string nick, string companyId, string shopId, string shopName, string stockId, BcDbHelper db)
        {
            OnlineType = onlineType; Nick = nick; CompanyID = companyId; ShopID = shopId; ShopName = shopName;
            StockIDs = new[] { stockId };
        }

        public string[] StockIDs { get; set; }
        public int Pages { get; set; }
        public string UserType { get; set; }
        public string conditionString { get; set; }
        public string billno { get; set; }
        public string InvMode { get; set; }
        public bool IsInvQtyGroupByStock { get; set; }

        /// <summary>
        /// 店铺在平台上的每个商品，数量设为 StockIDs 各仓该货号尺码的库存合计；按仓同步时，指定了仓的商品只算那个仓。
        /// </summary>
        public override void Downd()
        {
            Wordbook.Query(@"UPDATE Platform_Item i SET i.Qty = (SELECT IFNULL(SUM(k.Qty), 0) FROM SD_Inv_Stock k JOIN SD_Mat_Material m ON m.MaterialID = k.MaterialID
                WHERE k.CompanyID = @p0 AND m.MaterialCode = i.OuterId AND k.SizeID = i.SizeID AND FIND_IN_SET(k.StockID, @p1) > 0
                  AND (@p2 = 0 OR IFNULL(i.StockID, '') = '' OR k.StockID = i.StockID))
                WHERE i.Nick = @p3", CompanyID, string.Join(",", StockIDs ?? new string[0]), IsInvQtyGroupByStock, Nick);
            Report(ShopName + "同步库存完成。");
        }
    }

    public class UpdateItemCacheResponse : InventoryRepositories
    {
        public UpdateItemCacheResponse(object owner, string onlineType, string nick, string companyId, string shopId, string shopName, string stockId, BcDbHelper db)
            : base(owner, onlineType, nick, companyId, shopId, shopName, stockId, db)
        {
        }

        public bool isNearDay { get; set; }

        /// <summary>
        /// 店铺在平台上的商品写入商品缓存；isNearDay 时只取最近一天改过的。
        /// </summary>
        public override void Downd()
        {
            Wordbook.Query(@"INSERT INTO BC_Bas_MerchInfoCache (CompanyID, ShopID, NumIid, OuterId, SizeID, Qty, Modified)
                SELECT @p0, @p1, i.NumIid, i.OuterId, i.SizeID, i.Qty, i.Modified FROM Platform_Item i
                WHERE i.Nick = @p2 AND (@p3 = 0 OR i.Modified >= NOW() - INTERVAL 1 DAY)
                ON DUPLICATE KEY UPDATE OuterId = VALUES(OuterId), SizeID = VALUES(SizeID), Qty = VALUES(Qty), Modified = VALUES(Modified)",
                CompanyID, ShopID, Nick, isNearDay);
            Report(ShopName + "商品缓存完成。");
        }
    }

    public class AutoReSetStockResponse : AbsJobRepositories
    {
        private readonly DataSet ds;

        /// <summary>
        /// ds：公司一行、参与调配的店铺（ShopID, SellCode, Ratio）、公司各货号尺码的库存（MaterialCode, SizeID, Qty）。
        /// </summary>
        public AutoReSetStockResponse(DataSet ds, string companyId, BcDbHelper db)
        {
            this.ds = ds;
            CompanyID = companyId;
        }

        /// <summary>
        /// 公司的库存按各店铺的比例（百分比，向下取整）分给店铺在平台上的商品。
        /// </summary>
        public void SumOnlineAllQty(BcDbHelper db)
        {
            foreach (DataRow shop in ds.Tables[1].Rows)
            {
                foreach (DataRow stock in ds.Tables[2].Rows)
                {
                    decimal qty = Math.Floor(Convert.ToDecimal(stock["Qty"]) * Convert.ToInt32(shop["Ratio"]) / 100);
                    Wordbook.Query("UPDATE Platform_Item SET Qty = @p0 WHERE Nick = @p1 AND OuterId = @p2 AND SizeID = @p3",
                        qty, shop["SellCode"].ToString(), stock["MaterialCode"].ToString(), stock["SizeID"].ToString());
                }
                Report(shop["ShopID"] + "自动调配库存完成。");
            }
        }

        /// <summary>
        /// 每行一条 INSERT INTO tempTableName；ExtendedProperties["ReadOnly"] 为 true 的列不插入。
        /// </summary>
        public static List<string> GetAllRowSaveSql(string tempTableName, DataTable rows)
        {
            var cols = rows.Columns.Cast<DataColumn>()
                .Where(c => !true.Equals(c.ExtendedProperties["ReadOnly"])).ToList();
            string head = "INSERT INTO " + tempTableName + " (" + string.Join(",", cols.Select(c => c.ColumnName)) + ") VALUES (";
            var list = new List<string>();
            foreach (DataRow row in rows.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                list.Add(head + string.Join(",", cols.Select(c => SqlValue(row[c]))) + ")");
            }
            return list;
        }

        private static string SqlValue(object v)
        {
            if (v == null || v == DBNull.Value) return "NULL";
            if (v is bool) return (bool)v ? "1" : "0";
            if (v is DateTime) return "'" + ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff") + "'";
            if (v is IFormattable && !(v is Enum)) return ((IFormattable)v).ToString(null, CultureInfo.InvariantCulture);
            return "N'" + v.ToString().Replace("'", "''") + "'";
        }
    }

    /// <summary>
    /// 店铺在平台上的退款单（Platform_Refund）下载到 ERP（BC_Sal_Refund），每次记一行 BC_Log_Refund。
    /// </summary>
    public abstract class RefundRepositories : AbsJobRepositories
    {
        protected RefundRepositories()
        {
        }

        protected RefundRepositories(string companyId, string nick, string shopId)
        {
            CompanyID = companyId;
            Nick = nick;
            ShopID = shopId;
        }

        public override void Downd()
        {
            Wordbook.Query(@"INSERT INTO BC_Sal_Refund (CompanyID, ShopID, RefundNo, Tid, Status, ModifyDTM)
                SELECT @p0, @p1, r.RefundNo, r.Tid, r.Status, NOW() FROM Platform_Refund r WHERE r.Nick = @p2
                ON DUPLICATE KEY UPDATE Tid = VALUES(Tid), Status = VALUES(Status), ModifyDTM = VALUES(ModifyDTM)", CompanyID, ShopID, Nick);
            Wordbook.Query(@"INSERT INTO BC_Log_Refund (CompanyID, ShopID, RefundCount, AddDTM)
                SELECT @p0, @p1, COUNT(*), NOW() FROM Platform_Refund r WHERE r.Nick = @p2", CompanyID, ShopID, Nick);
            Report(ShopName + "退款下载完成。");
        }
    }

    public class TmcRepositories : RefundRepositories
    {
        public TmcRepositories()
        {
        }

        private readonly TmcSessionInfo session;
        private readonly List<Top.Tmc.Message> messages;

        public TmcRepositories(TmcSessionInfo session, List<Top.Tmc.Message> messages)
        {
            this.session = session;
            this.messages = messages;
        }

        /// <summary>
        /// 一个卖家的一批消息：消息内容里的交易号（"tid"）对应的 ERP 订单，OperStatus 跟平台上交易的当前状态。
        /// </summary>
        public void Commit()
        {
            foreach (var m in messages)
            {
                try
                {
                    var tid = Regex.Match(m.Content ?? string.Empty, "\"tid\"\\s*:\\s*\"?([^\",}\\s]+)");
                    if (!tid.Success) continue;
                    string oper = EnumConverts.GetOperStatus(PlatformTrade.Status(session.Nick, tid.Groups[1].Value));
                    if (oper == string.Empty) continue;
                    Wordbook.Query("UPDATE BC_Sal_OrderMaster SET OperStatus = @p0, ModifyDTM = NOW() WHERE CompanyID = @p1 AND ShopID = @p2 AND ShopBillNo = @p3",
                        int.Parse(oper), session.CompanyID, session.ShopID, tid.Groups[1].Value);
                }
                catch (Exception ex)
                {
                    if (CallBackException != null) CallBackException(this, ex.Message);
                }
            }
        }
    }

    public class RefundShopNcRepositories : RefundRepositories
    {
        public RefundShopNcRepositories(string companyId, string nick, string shopId) : base(companyId, nick, shopId) { }
    }

    public class RefundigroubuyRepositories : RefundRepositories
    {
        public RefundigroubuyRepositories(string companyId, string nick, string shopId) : base(companyId, nick, shopId) { }
    }

    public class RefundBaoShenRepositories : RefundRepositories
    {
        public RefundBaoShenRepositories(string companyId, string nick, string shopId) : base(companyId, nick, shopId) { }
    }

    public class RefundFenQiLeRepositories : RefundRepositories
    {
        public RefundFenQiLeRepositories(string companyId, string nick, string shopId) : base(companyId, nick, shopId) { }
    }

    public class RefundJITRepositories : RefundRepositories
    {
        public RefundJITRepositories(string companyId, string nick, string shopId) : base(companyId, nick, shopId) { }
    }

    public class RefundJDRepositories : RefundRepositories
    {
    }

    /// <summary>
    /// 店铺在平台上的交易（Platform_Trade）下载为 ERP 订单，每笔只下一次；分页进度记在 BC_Log_SalDownd。
    /// </summary>
    public class OrderRepositories : AbsJobRepositories
    {
        private const int PageSize = 50;
        private readonly CalculateBase calc;

        public OrderRepositories(string companyId, BcDbHelper db, CalculateBase calc)
        {
            CompanyID = companyId;
            this.calc = calc;
        }

        public bool downdByPayOrder { get; set; }
        public DateTime downdByPayOrderS { get; set; }
        public DateTime downdByPayOrderE { get; set; }
        public string SystemLanguage { get; set; }
        public List<string> RemoveTradeTid { get; set; }
        public int CurrentPage { get; set; }
        public DateTime DateTimeEnd { get; set; }
        public DateTime DateTimeStart { get; set; }
        public object Owner { get; set; }
        public int Pages { get; set; }
        public string TradeStatus { get; set; }
        public string TradeStatusLocal { get; set; }
        public string SystemUserID { get; set; }
        public string SystemUserCode { get; set; }
        public Action JobConfirmCallBack { get; set; }
        public Action ShowChangedStateCallBack { get; set; }
        public bool OnlineDowndWaitSendOrder { get; set; }
        public Guid CurrentID { get; set; }
        public int Index { get; set; }
        public List<string> AmazonTradeStatusNet { get; set; }
        public int SellTypeByAPI { get; private set; }

        public void SetSellTypeByAPI(int sellType)
        {
            SellTypeByAPI = sellType;
        }

        public void DownLoad()
        {
            Download(TradeStatus);
        }

        public void DownLoad_Amazon()
        {
            Download(AmazonTradeStatusNet == null ? null : string.Join(",", AmazonTradeStatusNet));
        }

        /// <summary>
        /// 时间窗内（按修改时间，或 downdByPayOrder 时按付款时间）、状态在 statuses（逗号分隔，空为全部）中的交易，从第 Index 页起下载。
        /// </summary>
        private void Download(string statuses)
        {
            string byTime = downdByPayOrder ? "PayTime" : "Modified";
            DateTime start = downdByPayOrder ? downdByPayOrderS : DateTimeStart, end = downdByPayOrder ? downdByPayOrderE : DateTimeEnd;
            DataTable trades = Wordbook.Query("SELECT * FROM Platform_Trade WHERE Nick = @p0 AND " + byTime + " BETWEEN @p1 AND @p2 AND (@p3 = '' OR FIND_IN_SET(Status, @p3) > 0) ORDER BY " + byTime + ", Tid",
                Nick, start, end, statuses ?? string.Empty);
            int page = Math.Max(Index, 1), pages = (trades.Rows.Count + PageSize - 1) / PageSize;
            int saved = 0;
            foreach (DataRow t in trades.Rows.Cast<DataRow>().Skip((page - 1) * PageSize))
                if (Save(t)) saved++;
            Wordbook.Query(@"INSERT INTO BC_Log_SalDownd (CompanyID, ShopID, OnlineType, Status, StartDTM, EndDTM, MinPageIndex, MaxPageIndex, PageSize, TotalCount, AddDTM)
                VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, NOW())",
                CompanyID, ShopID, OnlineType, TradeStatusLocal ?? string.Empty, start, end, page, Math.Max(pages, page), PageSize, trades.Rows.Count);
            Report(ShopName + "下载订单" + saved + "张。");
        }

        private bool Save(DataRow t)
        {
            string tid = t["Tid"].ToString();
            if (Wordbook.Query("SELECT 1 FROM BC_Sal_OrderMaster WHERE CompanyID = @p0 AND ShopID = @p1 AND ShopBillNo = @p2", CompanyID, ShopID, tid).Rows.Count > 0)
                return false;
            string billNo = (ShopID + "-" + tid);
            if (billNo.Length > 40) billNo = billNo.Substring(0, 40);
            object pay = t["PayAmount"] == DBNull.Value ? (object)DBNull.Value : calc.FormatResult(Convert.ToDecimal(t["PayAmount"]), calc.AmountDecimal, calc.RoundMethod);
            string oper = EnumConverts.GetOperStatus(t["Status"].ToString());
            Wordbook.Query(@"INSERT INTO BC_Sal_OrderMaster (CompanyID, BillNo, ShopID, ShopBillNo, BuyerCode, BillDate, OnlineType, SourceType, PayAmount, PayAmountBakUp,
                OperStatus, ConsigneeName, Address, BuyerMobileTel, PersonnelID, ModifyDTM)
                VALUES (@p0, @p1, @p2, @p3, @p4, NOW(), @p5, 0, @p6, @p6, @p7, @p8, @p9, @p10, @p11, NOW())",
                CompanyID, billNo, ShopID, tid, t["BuyerNick"], OnlineType, pay, oper == string.Empty ? 0 : int.Parse(oper),
                t["ReceiverName"], t["ReceiverAddress"], t["ReceiverMobile"], SystemUserID);
            Wordbook.Query(@"INSERT INTO BC_Sal_OrderDetail (CompanyID, BillNo, Sequence, MaterialID, MaterialCode, Qty, Discount)
                VALUES (@p0, @p1, 1, (SELECT m.MaterialID FROM SD_Mat_Material m WHERE m.MaterialCode = @p2), @p2, @p3, 1)", CompanyID, billNo, t["OuterId"], t["Qty"]);
            Wordbook.Query(@"INSERT INTO BC_Sal_OrderSize (CompanyID, BillNo, Sequence, MaterialID, SizeID, Qty)
                VALUES (@p0, @p1, 1, (SELECT m.MaterialID FROM SD_Mat_Material m WHERE m.MaterialCode = @p2), @p3, @p4)", CompanyID, billNo, t["OuterId"], t["SizeID"], t["Qty"]);
            return true;
        }
    }

    /// <summary>
    /// 审核时按平台（Platform_Trade、Platform_Refund）重查订单：平台已关闭的作废（BillStatus 8），明细的退款状态跟平台。
    /// </summary>
    public class CheckOrderStatus
    {
        private readonly string companyId;
        private readonly string billnos;

        public CheckOrderStatus(string companyId, string billnos, object owner, BcDbHelper db, CalculateBase calc)
        {
            this.companyId = companyId;
            this.billnos = billnos;
        }

        public string Msg { get; set; }

        public bool Check()
        {
            var msgs = new List<string>();
            foreach (string quoted in billnos.Split(','))
            {
                string billNo = quoted.Trim().Trim('\'').Replace("''", "'");
                DataTable order = Wordbook.Query("SELECT o.ShopBillNo, s.SellCode FROM BC_Sal_OrderMaster o LEFT JOIN Bas_Shop s ON s.CompanyID = o.CompanyID AND s.ShopID = o.ShopID WHERE o.CompanyID = @p0 AND o.BillNo = @p1", companyId, billNo);
                if (order.Rows.Count == 0) continue;
                string nick = order.Rows[0]["SellCode"].ToString(), tid = order.Rows[0]["ShopBillNo"].ToString();
                string status = PlatformTrade.Status(nick, tid);
                if (status == null)
                {
                    msgs.Add("线上订单[" + tid + "]不存在！");
                    continue;
                }
                Wordbook.Query("UPDATE BC_Sal_OrderDetail d SET d.RefundStatus = (SELECT r.Status FROM Platform_Refund r WHERE r.Nick = @p2 AND r.Tid = @p3 ORDER BY r.Modified DESC LIMIT 1) WHERE d.CompanyID = @p0 AND d.BillNo = @p1",
                    companyId, billNo, nick, tid);
                if (status == "TRADE_CLOSED" || status == "TRADE_CLOSED_BY_TAOBAO")
                {
                    Wordbook.Query("UPDATE BC_Sal_OrderMaster SET BillStatus = 8, ModifyDTM = NOW() WHERE CompanyID = @p0 AND BillNo = @p1", companyId, billNo);
                    msgs.Add("线上订单[" + tid + "]已关闭！");
                }
            }
            Msg = string.Join(";", msgs);
            return msgs.Count == 0;
        }
    }

    public enum ExecuteState
    {
        Success = 0,
        Failure = 1
    }

    /// <summary>
    /// 线上订单的状态查询与处理轨迹回传；平台由 Platform_* 表代替，回传的轨迹记在 Platform_Post。
    /// </summary>
    public class OfficeLineSendRepositories
    {
        private readonly string sellCode;

        public OfficeLineSendRepositories(object owner, string sellCode, string onlineType, string companyId, string shopId)
        {
            this.sellCode = sellCode;
        }

        public string Msg { get; set; }
        public List<string> CurrentRefundStatus { get; set; }
        public List<string> CurrentTranStates { get; set; }

        public bool JdsTradeTracesPost(string shopBillNo, string orderIds, string action, string time, string operatorName, string remark, string nick)
        {
            if (PlatformTrade.Status(nick, shopBillNo) == null) return false;
            Wordbook.Query("INSERT INTO Platform_Post (Nick, Kind, No, Action, Body) VALUES (@p0, 'trace', @p1, @p2, @p3)",
                nick, shopBillNo, action, orderIds + ";" + time + ";" + operatorName + ";" + remark);
            return true;
        }

        public ExecuteState CheckedOrderStatus(string shopBillNo, string userId)
        {
            string status = PlatformTrade.Status(sellCode, shopBillNo);
            if (status == null)
            {
                Msg = "线上订单[" + shopBillNo + "]不存在！";
                return ExecuteState.Failure;
            }
            CurrentTranStates = new List<string> { status };
            CurrentRefundStatus = Wordbook.Query("SELECT Status FROM Platform_Refund WHERE Nick = @p0 AND Tid = @p1", sellCode, shopBillNo)
                .Rows.Cast<DataRow>().Select(r => r["Status"].ToString()).ToList();
            return ExecuteState.Success;
        }
    }

    /// <summary>
    /// 平台上的交易（Platform_Trade）。
    /// </summary>
    internal static class PlatformTrade
    {
        /// <summary>
        /// 卖家的交易状态；平台上没有这笔交易时为 null。
        /// </summary>
        internal static string Status(string nick, string tid)
        {
            DataTable dt = Wordbook.Query("SELECT Status FROM Platform_Trade WHERE Nick = @p0 AND Tid = @p1", nick, tid);
            return dt.Rows.Count == 0 ? null : dt.Rows[0]["Status"].ToString();
        }
    }

    public static class EnumConverts
    {
        private static readonly Dictionary<string, string> OperStatus = new Dictionary<string, string>
        {
            { "TRADE_NO_CREATE_PAY", "0" }, { "WAIT_BUYER_PAY", "1" }, { "PAY_PENDING", "2" }, { "WAIT_SELLER_SEND_GOODS", "3" },
            { "SELLER_CONSIGNED_PART", "4" }, { "WAIT_BUYER_CONFIRM_GOODS", "5" }, { "TRADE_BUYER_SIGNED", "6" }, { "TRADE_FINISHED", "7" },
            { "TRADE_CLOSED", "8" }, { "TRADE_CLOSED_BY_TAOBAO", "9" }
        };

        /// <summary>
        /// 平台交易状态对应 ERP 的 OperStatus；"0"、"1"、"2" 为未付款，不认识的状态为空串。
        /// </summary>
        public static string GetOperStatus(string platformTradeState)
        {
            string code;
            return platformTradeState != null && OperStatus.TryGetValue(platformTradeState, out code) ? code : string.Empty;
        }
    }
}
