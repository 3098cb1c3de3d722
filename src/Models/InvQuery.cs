/**********************************************/
/*类型：数据模型类
 */
/**********************************************/

namespace DordaNia.Models
{
    /// <summary>
    /// 不配色库存查询
    /// </summary>
    public class InvQuery
    {

        #region 库存
        /// <summary>
        /// 仓库ID
        /// </summary>
        private string _StockID;

        /// <summary>
        /// 仓库ID
        /// </summary>
        public string StockID
        {
            get { return _StockID; }
            set { _StockID = value; }
        }
        /// <summary>
        /// 配货数
        /// </summary>
        private int _BillQty;

        /// <summary>
        /// 配货数
        /// </summary>
        public int BillQty
        {
            get { return _BillQty; }
            set { _BillQty = value; }
        }
        /// <summary>
        /// 库存量
        /// </summary>
        private int _InvQty;

        /// <summary>
        /// 库存量
        /// </summary>
        public int InvQty
        {
            get { return _InvQty; }
            set { _InvQty = value; }
        }
        /// <summary>
        /// 排序号
        /// </summary>
        private string _Sequence;

        /// <summary>
        /// 排序号
        /// </summary>
        public string Sequence
        {
            get { return _Sequence; }
            set { _Sequence = value; }
        }
        /// <summary>
        /// 已发数
        /// </summary>
        private int _SendQty;

        /// <summary>
        /// 已发数
        /// </summary>
        public int SendQty
        {
            get { return _SendQty; }
            set { _SendQty = value; }
        }
        #endregion

    }
}
