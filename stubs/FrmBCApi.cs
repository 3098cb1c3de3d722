// 替身：厂商的 FrmBCApi 库（数据库助手、作业回调、会话与宝胜官网接口），只含本项目调用的成员。
using System;
using System.Collections.Generic;
using System.Data;

namespace FrmBCApi
{
    public abstract class AbsAPI
    {
        /// <summary>
        /// 各店铺的平台会话（SessionKey、AccessToken），由 UpdateSessionsStatic 刷新。
        /// </summary>
        internal static DataTable Sessions = new DataTable();

        /// <summary>
        /// 全局更新平台会话缓存。
        /// </summary>
        public static void UpdateSessionsStatic()
        {
            Sessions = FacPUB.Wordbook.Query("SELECT * FROM BC_Bas_Session");
        }
    }

    /// <summary>
    /// FrmBCApi 一侧的连接设置，与 FacPUB.SysParam 并行。
    /// </summary>
    public static class DBHelperConfig
    {
        public static string CallType;
        public static string connString;
    }
}

namespace FrmBCApi.DBInfo
{
    public abstract class BcDbHelper
    {
        public abstract object ExecuteScalar(string sql);
        public abstract T ExecuteScalar<T>(string sql);
        public abstract DataTable ExecutQuery(string sql);
        public abstract DataSet ExecutQueryForDS(string sql);
        public abstract string ExecutSql(string sql);
        public abstract DataSet PostImportDataBit(DataTable[] InsertDataDs, string DeclareTableSql, string ExecuteSql, IDbDataParameter[] ExecutePara, string SelectSql, IDbDataParameter[] SelectPara);
        public abstract DataSet PostImportData(IList<string> listSave, string retrunSql);
        public abstract DataSet PostImportDataBit(DataTable[] InsertDataDs, string DeclareTableSql, string ExecuteSql, List<IDbDataParameter> ExecutePara, out int ExecuteRows, string SelectSql, List<IDbDataParameter> SelectPara, int CommandTimeout = 300);
    }

    /// <summary>
    /// 连接请求：T 是请求所要的助手。
    /// </summary>
    public interface IDbRequest<T> where T : BcDbHelper, new()
    {
    }

    public class BcDBAllInOneHelper
    {
        protected static T Instance<T>(IDbRequest<T> request) where T : BcDbHelper, new()
        {
            return new T();
        }
    }
}

namespace FrmBCApi.Event
{
    public class JobCallBackEventArgs : EventArgs
    {
        public string Msg { get; set; }
    }

    public delegate void JobCallBackHandle(object sender, JobCallBackEventArgs e);
}

namespace FrmBCApi.TaoBaoAPI.Model
{
    /// <summary>
    /// 一个淘宝店铺的消息服务会话。
    /// </summary>
    public class TmcSessionInfo
    {
        public string CompanyID { get; set; }
        public string ShopID { get; set; }
        public string Appkey { get; set; }
        public string AppSecret { get; set; }
        public string APIUrl { get; set; }
        public string Nick { get; set; }
        public int OnLineType { get; set; }
        public string OnLineTypeDesc { get; set; }
        public string SessionKey { get; set; }
        public string ShopType { get; set; }
        public string EtsCustomerCode { get; set; }
        public bool AllowUsed { get; set; }
        public bool CheckState { get; set; }
        public string CompanyCode { get; set; }
        public Top.Api.Domain.TmcUser TopUser { get; set; }
    }
}

namespace FrmBCApi.BaoShengAPI
{
    public class BaoShengResponseHead
    {
        public string message { get; set; }
    }

    public class BaoShengResponse
    {
        public bool IsError { get; set; }
        public BaoShengResponseHead head { get; set; }
    }

    /// <summary>
    /// 宝胜官网（OnlineType 13）订单接口：官网由 Platform_* 表代替，回传的退款状态记在 Platform_Post。
    /// </summary>
    public class OrderBaoShenAPI
    {
        private readonly string sellCode;

        public OrderBaoShenAPI(string companyId, string sellCode, string shopId)
        {
            this.sellCode = sellCode;
        }

        public BaoShengResponse updateRefundStatus(BaoShengSDK.Request.updateRefundStatusRequestBody body)
        {
            if (FacPUB.Wordbook.Query("SELECT 1 FROM Platform_Refund WHERE Nick = @p0 AND RefundNo = @p1", sellCode, body.refundNo).Rows.Count == 0)
                return new BaoShengResponse { IsError = true, head = new BaoShengResponseHead { message = "退单[" + body.refundNo + "]不存在！" } };
            string items = string.Join(",", Array.ConvertAll(body.refundItems ?? new BaoShengSDK.Request.RefundItem[0], i => i.erpCode + ":" + i.itemStatus));
            FacPUB.Wordbook.Query("INSERT INTO Platform_Post (Nick, Kind, No, Action, Body) VALUES (@p0, 'refundStatus', @p1, @p2, @p3)",
                sellCode, body.refundNo, body.refundStatus, body.amounts.ToString("0.00") + ";" + items);
            return new BaoShengResponse();
        }
    }
}
