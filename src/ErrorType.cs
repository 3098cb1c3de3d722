using FacPUB;
using FrmBCApi.DBInfo;

namespace DordaNia
{
    /// <summary>
    /// Status codes for audit results; note Warning is 1 and Error is 2, so the numeric order does
    /// not follow the declaration order.
    /// </summary>
    public class ErrorType
    {
        #region 常量
        /// <summary>
        /// 无错误
        /// </summary>
        public const int IsTrue = 0;
        /// <summary>
        /// 不可用（错误）
        /// </summary>
        public const int Error = 2;
        /// <summary>
        /// 变更（警告）
        /// </summary>
        public const int Warning = 1;
        /// <summary>
        /// 合法（审核成功）
        /// </summary>
        public const int AuditSuccess = 3;
        /// <summary>
        /// 再次审核
        /// </summary>
        public const int ReAuditSuccess = 4;
        #endregion
    }
}
