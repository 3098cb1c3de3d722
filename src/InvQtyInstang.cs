/*
 * Runs one inventory synchronization for a single shop. StockDataCenter fills the public
 * properties, then Start copies them into a BC InventoryRepositories instance and calls its Downd
 * method on the caller's own thread. Start therefore returns only after that call has finished.
 * The shared DataCenterPara is kept in _IsRund.
 */
using System.Linq;
using FrmBCApi;
using System.Windows.Forms;

namespace DordaNia
{
    /// <summary>
    /// 同步店铺库存信息
    /// </summary>
    public class InvQtyInstang : AbsDataCenter
    {
        string _OnlineType;
        string _Nick;
        string _designStockID;
       public string OnlineType
        {
            get
            {
                return _OnlineType;
            }
            set
            {
                _OnlineType = value;
            }
        }
        public string Nick
        {
            get
            {
                return _Nick;
            }
            set
            {
                _Nick = value;
            }
        }

        public string billno
        {
            get;
            set;
        }

        public string InvMode
        {
            get;
            set;
        }

        string _CompanyID;
        string _shopID;
        string _shopName;
        string _matFilter;

        public string CompanyID
        {
            get
            {
                return _CompanyID;
            }
            set
            {
                _CompanyID = value;
            }
        }
        public string ShopID
        {
            get
            {
                return _shopID;
            }
            set
            {
                _shopID = value;
            }
        }
        public string ShopName
        {
            get
            {
                return _shopName;
            }
            set
            {
                _shopName = value;
            }
        }
        public string MatFilter
        {
            get
            {
                return _matFilter;
            }
            set
            {
                _matFilter = value;
            }
        }
        public InvQtyInstang()
        {

            // billno starts as an empty string, so a caller that never sets it passes "" to the
            // repository. StockDataCenter always assigns it from the shop row, and that value may
            // be null.
            billno = "";
        }

        /// <summary>
        /// Only Start sets this, to the first entry of StockIDs; the full list reaches the
        /// repository separately through Rep.StockIDs.
        /// </summary>
        public string StockID
        {
            get;

            private set;
        }

        public string UserType
        {
            get;
            set;
        }

        public string[] StockIDs
        {
            get;

            set;
        }

        public bool IsInvQtyGroupByStock { get; set; }

        #region IDataCenter 成员
        /// <summary>
        /// 启动当前搜集线程
        /// </summary>
        /// <param name="IsRund"></param>
        public override void Start(ref DataCenterPara IsRund)
        {
            _IsRund = IsRund;

            // FirstOrDefault gives null for an empty array, but StockIDs itself must not be null
            // or this line throws before any repository is created. StockDataCenter only calls
            // Start after finding at least one stock.
            StockID = StockIDs.FirstOrDefault();
            FrmBCApi.DBInfo.BcDbHelper bc = FrmBC.ErpDB.ErpAllInOneHelper.Instance();
            BC.InterfaceLib.Repositories.InventoryRepositories Rep
                = new BC.InterfaceLib.Repositories.InventoryRepositories(null
                , OnlineType, Nick, CompanyID,
                ShopID, ShopName, StockID, bc);
            Rep.CompanyID = CompanyID;
            Rep.CallBack = JobCallBackHandle;
            Rep.CallBackException = CallBackException;
            Rep.StockIDs = StockIDs;
            // Pages starts at zero and IsWindowsService is set on every run from here, whatever
            // the repository's own defaults are.
            Rep.Pages = 0;
            Rep.UserType = UserType;
            Rep.IsWindowsService = true;
            // The shop's material filter is handed over as the repository's condition string.
            Rep.conditionString= MatFilter;
            Rep.billno = this.billno;
            Rep.InvMode = InvMode;
            Rep.IsInvQtyGroupByStock = this.IsInvQtyGroupByStock;
            Rep.Downd();
            Rep = null;

            // Written after Downd returns, so one end entry follows each shop run.
            AbsDataCenter.WriteEndQueueLog();
        }
        /// <summary>
        /// 停止线程
        /// </summary>
        public override void Stop()
        {
        }

        /// <summary>
        /// 线程执行的内容
        /// </summary>
        public override void Rund()
        {
        }
        #endregion
    }
}
