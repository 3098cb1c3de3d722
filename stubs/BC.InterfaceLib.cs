// 替身：厂商的 BC.InterfaceLib 库（作业仓储、计算基类），只含本项目调用的成员。
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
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
    }

    public class UpdateItemCacheResponse : InventoryRepositories
    {
        public UpdateItemCacheResponse(object owner, string onlineType, string nick, string companyId, string shopId, string shopName, string stockId, BcDbHelper db)
            : base(owner, onlineType, nick, companyId, shopId, shopName, stockId, db)
        {
        }

        public bool isNearDay { get; set; }
    }

    public class AutoReSetStockResponse : AbsJobRepositories
    {
        public AutoReSetStockResponse(DataSet ds, string companyId, BcDbHelper db)
        {
            CompanyID = companyId;
        }

        public void SumOnlineAllQty(BcDbHelper db)
        {
            throw new NotSupportedException("电商平台不可用");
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

    public class TmcRepositories : AbsJobRepositories
    {
        public TmcRepositories()
        {
        }

        public TmcRepositories(TmcSessionInfo session, List<Top.Tmc.Message> messages)
        {
        }

        public void Commit()
        {
            throw new NotSupportedException("淘宝消息服务不可用");
        }
    }

    public class RefundShopNcRepositories : AbsJobRepositories
    {
        public RefundShopNcRepositories(string companyId, string nick, string shopId) { CompanyID = companyId; Nick = nick; ShopID = shopId; }
    }

    public class RefundigroubuyRepositories : AbsJobRepositories
    {
        public RefundigroubuyRepositories(string companyId, string nick, string shopId) { CompanyID = companyId; Nick = nick; ShopID = shopId; }
    }

    public class RefundBaoShenRepositories : AbsJobRepositories
    {
        public RefundBaoShenRepositories(string companyId, string nick, string shopId) { CompanyID = companyId; Nick = nick; ShopID = shopId; }
    }

    public class RefundFenQiLeRepositories : AbsJobRepositories
    {
        public RefundFenQiLeRepositories(string companyId, string nick, string shopId) { CompanyID = companyId; Nick = nick; ShopID = shopId; }
    }

    public class RefundJITRepositories : AbsJobRepositories
    {
        public RefundJITRepositories(string companyId, string nick, string shopId) { CompanyID = companyId; Nick = nick; ShopID = shopId; }
    }

    public class RefundJDRepositories : AbsJobRepositories
    {
    }

    public class OrderRepositories : AbsJobRepositories
    {
        public OrderRepositories(string companyId, BcDbHelper db, CalculateBase calc)
        {
            CompanyID = companyId;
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
            throw new NotSupportedException("电商平台不可用");
        }

        public void DownLoad_Amazon()
        {
            throw new NotSupportedException("电商平台不可用");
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
                DataTable trade = Wordbook.Query("SELECT Status FROM Platform_Trade WHERE Nick = @p0 AND Tid = @p1", nick, tid);
                if (trade.Rows.Count == 0)
                {
                    msgs.Add("线上订单[" + tid + "]不存在！");
                    continue;
                }
                Wordbook.Query("UPDATE BC_Sal_OrderDetail d SET d.RefundStatus = (SELECT r.Status FROM Platform_Refund r WHERE r.Nick = @p2 AND r.Tid = @p3 ORDER BY r.Modified DESC LIMIT 1) WHERE d.CompanyID = @p0 AND d.BillNo = @p1",
                    companyId, billNo, nick, tid);
                string status = trade.Rows[0]["Status"].ToString();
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
            if (Wordbook.Query("SELECT 1 FROM Platform_Trade WHERE Nick = @p0 AND Tid = @p1", nick, shopBillNo).Rows.Count == 0) return false;
            Wordbook.Query("INSERT INTO Platform_Post (Nick, Kind, No, Action, Body) VALUES (@p0, 'trace', @p1, @p2, @p3)",
                nick, shopBillNo, action, orderIds + ";" + time + ";" + operatorName + ";" + remark);
            return true;
        }

        public ExecuteState CheckedOrderStatus(string shopBillNo, string userId)
        {
            DataTable trade = Wordbook.Query("SELECT Status FROM Platform_Trade WHERE Nick = @p0 AND Tid = @p1", sellCode, shopBillNo);
            if (trade.Rows.Count == 0)
            {
                Msg = "线上订单[" + shopBillNo + "]不存在！";
                return ExecuteState.Failure;
            }
            CurrentTranStates = new List<string> { trade.Rows[0]["Status"].ToString() };
            CurrentRefundStatus = Wordbook.Query("SELECT Status FROM Platform_Refund WHERE Nick = @p0 AND Tid = @p1", sellCode, shopBillNo)
                .Rows.Cast<DataRow>().Select(r => r["Status"].ToString()).ToList();
            return ExecuteState.Success;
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
