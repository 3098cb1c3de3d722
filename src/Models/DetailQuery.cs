/**********************************************/
/*类型：数据模型类
 */
/**********************************************/


namespace DordaNia.Models
{
    /// <summary>
    /// 配色库存查询
    /// </summary>
    public class DetailQuery
    {

        #region 商品库存

        /// <summary>
        /// 公司ID
        /// </summary>
        private string _CompanyID;

        /// <summary>
        /// 公司ID
        /// </summary>
        public string CompanyID
        {
            get { return _CompanyID; }
            set { _CompanyID = value; }
        }
        /// <summary>
        /// 单据NO
        /// </summary>
        private string _BillNo;

        /// <summary>
        /// 单据NO
        /// </summary>
        public string BillNo
        {
            get { return _BillNo; }
            set { _BillNo = value; }
        }
        /// <summary>
        /// 明细排序号
        /// </summary>
        private string _Sequence;

        /// <summary>
        /// 明细排序号
        /// </summary>
        public string Sequence
        {
            get { return _Sequence; }
            set { _Sequence = value; }
        }
        /// <summary>
        /// 货号
        /// </summary>
        private string _MaterialCode;

        /// <summary>
        /// 货号
        /// </summary>
        public string MaterialCode
        {
            get { return _MaterialCode; }
            set { _MaterialCode = value; }
        }
        /// <summary>
        /// 货品简称
        /// </summary>
        private string _MaterialShortName;

        /// <summary>
        /// 货品简称
        /// </summary>
        public string MaterialShortName
        {
            get { return _MaterialShortName; }
            set { _MaterialShortName = value; }
        }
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
        /// 货品ID
        /// </summary>
        private string _MaterialID;

        /// <summary>
        /// 货品ID
        /// </summary>
        public string MaterialID
        {
            get { return _MaterialID; }
            set { _MaterialID = value; }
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
