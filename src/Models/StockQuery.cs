/*
 * Holds stock and shop-sync data as two plain property bags with no logic: each property reads and
 * writes its private backing field directly, with no validation, defaults or change notification.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using FrmBCApi.DBInfo;
using BC.InterfaceLib.Repositories;
using System.Windows.Forms;
using BC.InterfaceLib.Maths;
using DordaNia.Maths;
using Utility;

namespace DordaNia.Models
{
    /// <summary>
    /// Stock quantities for one StockID together with its InvQuery detail rows.
    /// </summary>
    public class StockQuery
    {
        private string _StockID;

        public string StockID
        {
            get { return _StockID; }
            set { _StockID = value; }
        }

        /// <summary>
        /// BillQty and SendQty start at 0 and accept any int, including negatives; nothing here
        /// keeps them in step with each other or with Rows.
        /// </summary>
        private int _BillQty;

        public int BillQty
        {
            get { return _BillQty; }
            set { _BillQty = value; }
        }

        private int _SendQty;

        public int SendQty
        {
            get { return _SendQty; }
            set { _SendQty = value; }
        }

        /// <summary>
        /// Rows is null, not an empty list, until a caller assigns one, so readers must allow for
        /// null; the list is held by reference, so changes made through the assigned list show here
        /// too.
        /// </summary>
        private List<InvQuery> _Rows;

        public List<InvQuery> Rows
        {
            get { return _Rows; }
            set { _Rows = value; }
        }
    }

    /// <summary>
    /// Records when a shop of a company was last synced (LastUpdate) and when it was added
    /// (AddDate).
    /// </summary>
    public class UpdateInfo
    {
        private string _ShopID;

        public string ShopID
        {
            get { return _ShopID; }
            set { _ShopID = value; }
        }

        private string _CompanyID;

        public string CompanyID
        {
            get { return _CompanyID; }
            set { _CompanyID = value; }
        }

        /// <summary>
        /// LastUpdate and AddDate start at DateTime.MinValue until set, so an unset date reads as
        /// the earliest possible time rather than as missing.
        /// </summary>
        private DateTime _LastUpdate;

        public DateTime LastUpdate
        {
            get { return _LastUpdate; }
            set { _LastUpdate = value; }
        }

        private DateTime _AddDate;

        public DateTime AddDate
        {
            get { return _AddDate; }
            set { _AddDate = value; }
        }
    }
}
