/*
 * Backs a report screen listing sales returns. The constructor fills CusList with an "All" entry
 * plus one entry per customer name found on return rows of sales_items. SearchBtn builds a MySQL
 * query from FromDate, ToDate, Cusselected and SearchInvoice, streams the matching return rows,
 * turns each into a string-only SingleReturn and adds it to ReturnList. SalesReturnEditBtn takes a
 * chosen row, loads its invoice number, table and the return bill mode into InvoiceMain, and
 * passes InvoiceMain to the invoice editor helper.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Sales
{
    public partial class SalesReturnReportVM : ObservableObject
    {
        /// <summary>
        /// The starting value comes from the report helper applied to the current moment. Like the
        /// other setters here, it raises a change only when the value actually differs.
        /// </summary>
        private DateTime _FromDate { get; set; } = ZendeRixHelper.GetReportStartDate(DateTime.Now);
        public DateTime FromDate
        {
            get { return _FromDate; }
            set
            {
                if (_FromDate == value) return;
                _FromDate = value;
                OnPropertyChanged(nameof(FromDate));
            }
        }
        /// <summary>
        /// Only the date part reaches the query, formatted as yyyy-MM-dd, so the time of day held
        /// here is ignored.
        /// </summary>
        private DateTime _ToDate { get; set; } = DateTime.Now;
        public DateTime ToDate
        {
            get { return _ToDate; }
            set
            {
                if (_ToDate == value) return;
                _ToDate = value;
                OnPropertyChanged(nameof(ToDate));
            }
        }

        /// <summary>
        /// Created on first read. The setter raises no change notification, so bindings keep the
        /// instance they first read.
        /// </summary>
        private ObservableCollection<CustomeR> _cusList;
        public ObservableCollection<CustomeR> CusList
        {
            get { return _cusList ?? (_cusList = new ObservableCollection<CustomeR>()); }
            set { if (_cusList != value) _cusList = value; }
        }

        /// <summary>
        /// Matched against the Cosid column in the search; an empty value or "All" adds no customer
        /// condition.
        /// </summary>
        private string _Cusselected { get; set; } = string.Empty;
        public string Cusselected
        {
            get { return _Cusselected; }
            set
            {
                if (_Cusselected == value) return;
                _Cusselected = value;
                OnPropertyChanged(nameof(Cusselected));
            }
        }
        /// <summary>
        /// Besides raising its own change, the setter writes the new mode into whatever InvoiceMain
        /// currently holds. A later replacement of InvoiceMain does not receive the mode.
        /// </summary>
        private BillMode _billMode = BillMode.Unknown;
        public BillMode BillMode
        {
            get { return _billMode; }
            set
            {
                if (_billMode == value) return;
                _billMode = value;
                OnPropertyChanged(nameof(BillMode));

                InvoiceMain.BillMode = BillMode;
                OnPropertyChanged(nameof(InvoiceMain));
            }
        }


        private int _Cmb_cuNameIndex { get; set; }
        public int Cmb_cuNameIndex
        {
            get { return _Cmb_cuNameIndex; }
            set
            {
                if (_Cmb_cuNameIndex == value) return;
                _Cmb_cuNameIndex = value;
                OnPropertyChanged(nameof(Cmb_cuNameIndex));
            }
        }

        private string _SearchInvoice { get; set; } = string.Empty;
        public string SearchInvoice
        {
            get { return _SearchInvoice; }
            set
            {
                if (_SearchInvoice == value) return;
                _SearchInvoice = value;
                OnPropertyChanged(nameof(SearchInvoice));
            }
        }

        /// <summary>
        /// Each read of this property creates a new RelayCommand, which passes the command
        /// parameter on to SearchClick.
        /// </summary>
        [JsonIgnore]
        public ICommand SearchBtn => new RelayCommand(obj =>
        {
            SearchClick(obj);

        });

        private ObservableCollection<SingleReturn> _ReturnList;
        public ObservableCollection<SingleReturn> ReturnList
        {
            get { return _ReturnList ?? (_ReturnList = new ObservableCollection<SingleReturn>()); }
            set { if (_ReturnList != value) _ReturnList = value; }
        }



        [JsonIgnore]
        public ICommand SalesReturnEditBtn => new RelayCommand<SalesReturnReportVM.SingleReturn>(SalesReturnEditClick!);
        /// <summary>
        /// Steps run in a fixed order: the invoice number (null when no row is given) and table go
        /// into InvoiceMain, then setting BillMode to Return also writes Return into InvoiceMain.
        /// Only after that is InvoiceMain handed to the editor. On success it waits one second; on
        /// failure it shows an error naming the helper method.
        /// </summary>
        private async void SalesReturnEditClick(SalesReturnReportVM.SingleReturn obj)
        {
            InvoiceMain.InvoiceNo = obj?.Invoiceno;
            InvoiceMain.Table = "sales_items";
            BillMode = BillMode.Return;

            if (await PelbeVanInvoiceHelper.OpenInvoiceToEdit(InvoiceMain))
            {
                await Task.Delay(1000);
            }
            else
            {

                MessageBox2.GetService().ShowN("Something went wrong!", nameof(PelbeVanInvoiceHelper.OpenInvoiceToEdit), 2);
            }

        }

        private InvoiceMainDatas _InvoiceDtx = new InvoiceMainDatas();
        public InvoiceMainDatas InvoiceMain
        {
            get => _InvoiceDtx;
            set
            {
                if (_InvoiceDtx == value)
                {
                    return;
                }

                _InvoiceDtx = value;
                OnPropertyChanged(nameof(InvoiceMain));
            }
        }


        public partial class CustomeR : ObservableObject
        {
            [ObservableProperty]
            private string _cusName = string.Empty;

            [ObservableProperty]
            private string _cusid = string.Empty;

        }

        /// <summary>
        /// Loading is started without awaiting, so the customer list fills in as rows stream in
        /// after construction.
        /// </summary>
        public SalesReturnReportVM()
        {


            _ = LoadCusName();
        }
        //for loading customer name in combo box
        private async Task LoadCusName()
        {
            // "All" goes in first, so it is index 0 and acts as the no-filter choice.
            CusList.Clear();
            CusList.Add(new CustomeR
            {
                CusName = "All",
                Cusid = "All"
            });
            // Grouping by CosName yields one row per customer name among return rows.
            string query = "SELECT CosName,Cosid FROM sales_items where invoicetype = 'Return' group by CosName ";

            await foreach (var purchaseItem in PelbeVanDb.MySQLStreamAsync<SalesItems>(query, reader => new SalesItems
            {
                CosName = reader.GetString("CosName"),
                Cosid = reader.GetString("Cosid"),
            }))
            {
                // Rows whose customer name is empty are skipped, so they never appear in the list.
                if (!string.IsNullOrEmpty(purchaseItem.CosName.ToString()))
                {
                    CusList.Add(new CustomeR
                    {
                        CusName = purchaseItem.CosName,
                        Cusid = purchaseItem.Cosid,
                    });
                }

            }

        }

        /// <summary>
        /// Stores a copy of the given row rather than the row itself, then raises a change for
        /// ReturnList.
        /// </summary>
        void AddsalesReturn(SingleReturn salesReturn)
        {
            ReturnList.Add(salesReturn.ShallowCopy());
            OnPropertyChanged(nameof(ReturnList));
        }

        public partial class SingleReturn : ObservableObject
        {
            /// <summary>
            /// MemberwiseClone copies every field. All the data fields are immutable strings, so
            /// changing a property on the copy does not touch the original.
            /// </summary>
            public SingleReturn ShallowCopy()
            {
                return (SingleReturn)this.MemberwiseClone();
            }

            [ObservableProperty]
            private string _date = string.Empty;

            [ObservableProperty]
            private string _invoiceno = string.Empty;

            [ObservableProperty]
            private string _uid = string.Empty;

            [ObservableProperty]
            private string _item = string.Empty;

            [ObservableProperty]
            private string _customerName = string.Empty;

            [ObservableProperty]
            private string _tax = string.Empty;

            [ObservableProperty]
            private string _qty = string.Empty;


            [ObservableProperty]
            private string _valueofgoods = string.Empty;

            [ObservableProperty]
            private string _taxamd = string.Empty;

            [ObservableProperty]
            private string _total = string.Empty;

        }
        /// <summary>
        /// Builds the query text from the filters, clears ReturnList, then adds one converted row
        /// per database row while streaming. Any failure is reported in a message box instead of
        /// being thrown.
        /// </summary>
        private async Task SearchClick(object obj)
        {


            try
            {
                string searchInvoice = string.Empty;
                string ConCODE = string.Empty;

                #region Customer Search
                // This fragment ends in "and" so that it fits between the preceding "AND " and the
                // second invoicetype condition. For example, a selection of C01 gives `... AND
                // `Cosid`= 'C01'  and  `invoicetype` = 'Return'`. The value passes through
                // MySqlHelper.EscapeString first.
                if (!string.IsNullOrEmpty(Cusselected) && Cusselected != "All")
                {
                    ConCODE = " `Cosid`= '" + MySqlHelper.EscapeString(Cusselected) + "'  and ";

                }
                #endregion
                #region Add Filter
                // An exact match on the invoice number, appended at the very end of the WHERE
                // clause.
                if (!string.IsNullOrEmpty(SearchInvoice))
                {
                    searchInvoice = " AND `InvoiceNo`= '" + MySqlHelper.EscapeString(SearchInvoice) + "'";
                }

                #endregion
                // BETWEEN includes both ends, and the dates are compared as yyyy-MM-dd strings.
                // TaxAmd is negated before rounding to two places, so a stored -5.126 is reported
                // as 5.13. Rows whose BillStatus is Disable are left out.
                string query = "select  InvoiceNo ," +
                    "date as Date,`ItemID` as 'uid'," +
                    "Item,CosName as 'CustomerName',`Vat` as 'Tax', " +
                    "ROUND(`Price`, 2) as 'ValueOfGoods',ROUND((TaxAmd * -1), 2) as`TaxAmd`," +
                    "ROUND((Price + TaxAmd), 2) as 'TotalWithTaxAmt',(Qty) as Qty, ROUND((GTotal), 2) as Total " +
                    " from sales_items  where (Date between '" + (FromDate.ToString("yyyy-MM-dd")) + "' and '" + ToDate.ToString("yyyy-MM-dd") + "')   " +
                    "AND `invoicetype` = 'Return' " +
                    "AND " + ConCODE + " `invoicetype` = 'Return'" +
                    " AND `BillStatus` != 'Disable' " + searchInvoice + " ";







                // The list is cleared first, so each search replaces the earlier results instead
                // of adding to them.
                ReturnList?.Clear();


                // Columns are read by their query aliases, so an alias renamed in the query text
                // must also be renamed here.
                await foreach (var purchaseItem in PelbeVanDb.MySQLStreamAsync<SalesReturnModel>(query, reader => new SalesReturnModel
                {
                    Date = reader.GetDateTime("Date"),
                    InvoiceNo = reader.GetString("InvoiceNo"),
                    uid = reader.GetString("uid"),
                    Item = reader.GetString("Item"),
                    CustomerName = reader.GetString("CustomerName"),
                    Tax = reader.GetDouble("Tax"),
                    Qty = reader.GetDouble("Qty"),
                    ValueOfGoods = reader.GetDouble("ValueOfGoods"),
                    TaxAmd = reader.GetDouble("TaxAmd"),
                    Total = reader.GetDouble("Total"),

                }))
                {
                    // Each numeric and date value becomes a string through its default ToString,
                    // which uses the current culture's formatting.
                    var ds = new SingleReturn();
                    ds.Date = purchaseItem.Date.ToString() ?? string.Empty;
                    ds.Invoiceno = purchaseItem.InvoiceNo.ToString() ?? string.Empty;
                    ds.Uid = purchaseItem.uid.ToString() ?? string.Empty;
                    ds.Item = purchaseItem.Item.ToString() ?? string.Empty;
                    ds.CustomerName = purchaseItem.CustomerName.ToString() ?? string.Empty;
                    ds.Tax = purchaseItem.Tax.ToString() ?? string.Empty;
                    ds.Qty = purchaseItem.Qty.ToString() ?? string.Empty;
                    ds.Valueofgoods = purchaseItem.ValueOfGoods.ToString() ?? string.Empty;
                    ds.Taxamd = purchaseItem.TaxAmd.ToString() ?? string.Empty;
                    ds.Total = purchaseItem.Total.ToString() ?? string.Empty;
                    // ds itself is never kept: a copy goes to AddsalesReturn, and AddsalesReturn
                    // stores a further copy of that.
                    AddsalesReturn(ds.ShallowCopy());
                }


            }
            catch (Exception ex)
            {
                // Rows streamed before a failure remain in ReturnList, because the list was
                // cleared before streaming began.
                MessageBox2.GetService().ShowE(ex.Message, "",2);
            }

        }

    }



}
