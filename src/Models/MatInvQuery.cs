/**********************************************/
/*类型：数据模型类
 */
/**********************************************/


namespace DordaNia.Models
{
    /// <summary>
    /// 配色配码库存查询
    /// </summary>
    public class MatInvQuery
    {


        #region 物料库存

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
        /// 物料ID
        /// </summary>
        private string _MaterialID;

        /// <summary>
        /// 物料ID
        /// </summary>
        public string MaterialID
        {
            get { return _MaterialID; }
            set { _MaterialID = value; }
        }
        /// <summary>
        /// 配码ID
        /// </summary>
        private string _SizeID;

        /// <summary>
        /// 配码ID
        /// </summary>
        public string SizeID
        {
            get { return _SizeID; }
            set { _SizeID = value; }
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
