/*
 * Builds a purchase-return report for a bound view. On construction it starts loading accounts and
 * cost centres into PurchaseSear. The PurchaseReturnSearch command runs a grouped query over
 * PurchaseSear's date range and clears inventoryReportModels. For each result row it fills the
 * reusable InvReportTemp, and AddInventoryReport copies that template into the collection and
 * raises change notifications for the footer totals. Each total sums one field over the collection
 * and rounds to the configured currency decimals, and InventoryReport returns the rows sorted by
 * Date then InvId with SlNo renumbered.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Input;


namespace ZendeRix.Models
{
    public partial class InventoryReportModelList : ObservableObject
    {
        /// <summary>
        /// Backing field for PurchaseReturnSearch; it is created on first read and reused after
        /// that.
        /// </summary>
        private ICommand _purchaseReturnSearch;
        public ObservableCollection<InventoryReportModel> inventoryReportModels { get; set; } = new ObservableCollection<InventoryReportModel>();
        /// <summary>
        /// Print and export access are read from the access limits once, when the object is built;
        /// later changes there do not reach this instance.
        /// </summary>
        [ObservableProperty, JsonIgnore]
        private bool _printView = PelbevanPref._accessLimit.Miscelle.PrintPower;
        [ObservableProperty, JsonIgnore]
        private bool _excelView = PelbevanPref._accessLimit.Miscelle.ExportPower;
        public InventoryReportModelList()
        {
            // Initialize is async void, so the constructor returns before accounts and cost
            // centres are loaded.
            Initialize();
        }
        public async void Initialize()
        {
            // Accounts are awaited first, so cost centres load only after the account load
            // completes.
            await PurchaseSear.LoadAllAccounts();
            PurchaseSear.LoadCostCentres();
        }
        /// <summary>
        /// Every read renumbers SlNo on the stored items in sorted order from 1. OrderBy and ThenBy
        /// are stable, so rows with equal Date and InvId keep their insertion order. The returned
        /// sequence is the deferred sorted query, so each enumeration sorts again.
        /// </summary>
        public IEnumerable<InventoryReportModel> InventoryReport //get-only property
        {
            get
            {
                IEnumerable<InventoryReportModel> _invRepList = inventoryReportModels.AsEnumerable();
                _invRepList = _invRepList.OrderBy(x => x.Date).ThenBy(x => x.InvId);
                int slNo = 1;
                foreach (InventoryReportModel item in _invRepList)
                {
                    item.SlNo = slNo++;
                }
                return _invRepList;
            }
        }
        public void AddInventoryReport()
        {
            // The template is reused for every row, so a copy is stored before Dispose resets it
            // for the next row.
            inventoryReportModels.Add(InvReportTemp.ShallowCopy());
            InvReportTemp.Dispose();
            OnPropertyChanged(nameof(inventoryReportModels));
            OnPropertyChanged(nameof(TotalAmount));
            OnPropertyChanged(nameof(TotalTaxAmt));
            OnPropertyChanged(nameof(TotalDisc));
            OnPropertyChanged(nameof(TotalAddOn));
            OnPropertyChanged(nameof(TotalFreight));
            OnPropertyChanged(nameof(TotalRoundoff));
            OnPropertyChanged(nameof(GrandTotal));
            OnPropertyChanged(nameof(TotalCubic));
            OnPropertyChanged(nameof(TotalCess));
        }

        //Purchase section
        [JsonIgnore]
        public ICommand PurchaseReturnSearch
        {
            get
            {
                // The command is built once and cached in the field, so every read returns the
                // same instance.
                return _purchaseReturnSearch ??= new RelayCommand(PurchaseReturnLoad, null);
            }
        }
        public async void PurchaseReturnLoad(object obj)
        {
            try
            {
                List<string> InvNoList = new List<string>() { };
                var DB = await PelbeVanDb.MySQLSelectAda(
                    $@" SELECT DATE_FORMAT(Date,'%d/%m/%Y') AS 'Date', InvNo, InvId, BillNo, Supplier,
count(*) AS 'ItemsCount',sum(Qty) AS 'ItemsQty',sum(TotalPrice) AS 'Total' FROM inventory WHERE (Date BETWEEN
'{PurchaseSear.DateFrom.ToString("yyyy-MM-dd HH:mm:ss")}' AND '{PurchaseSear.DateTo.ToString("yyyy-MM-dd HH:mm:ss")}')
AND Ref = 'Return' AND Ref != 'Disable' GROUP BY `InvNo` ", true);
                // The list is cleared before the empty check, so a search with no results leaves
                // an empty report rather than the previous one.
                inventoryReportModels.Clear();
                if (DB == null || DB.Rows.Count == 0)
                    return;
                foreach (DataRow item in DB.Rows)
                {
                    if (!InvNoList.Contains(item["InvNo"].ToString()))
                    {
                        InvNoList.Add(item["InvNo"].ToString());
                    }
                    // The pattern must match the DATE_FORMAT in the query; a mismatch throws,
                    // which the catch below turns into a message.
                    InvReportTemp.Date = DateTime.ParseExact(item["Date"].ToString(), "dd/MM/yyyy", CultureInfo.InvariantCulture);
                    InvReportTemp.InvNo = item["InvNo"].ToString();
                    InvReportTemp.InvId = item["InvId"].ToString();
                    InvReportTemp.Supplier = item["Supplier"].ToString();
                    InvReportTemp.TotalCount = item["ItemsCount"].ToString().ConvertToInt();
                    InvReportTemp.BillNo = item["BillNo"].ToString();
                    // The summed quantity has its sign flipped, so a sum of 5 is stored as -5.
                    InvReportTemp.TotalQty = item["ItemsQty"].ToString().ToDouble() * -1;
                    // This value is rounded to 2 places here, while the footer totals round to the
                    // currency's decimal count.
                    InvReportTemp.TotalAmount = Math.Round(item["Total"].ToString().ToDouble(), 2); //Price total Amount
                    AddInventoryReport();
                }
            }
            catch (Exception ex)
            {
                // Any failure in the query or in parsing is shown as a message; rows added before
                // the failure stay in the list.
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }
        //Purchase
        public double TotalAmount
        {
            get
            {
                // This sums each row's Total, which the return load does not set; GrandTotal below
                // sums TotalAmount, which it does set.
                return Math.Round(inventoryReportModels.Sum(x => x.Total), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double TotalTaxAmt
        {
            get
            {
                return Math.Round(inventoryReportModels.Sum(x => x.TaxAmt), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double TotalDisc
        {
            get
            {
                // Two separate discount fields are summed together into one footer figure.
                return Math.Round(inventoryReportModels.Sum(x => x.Discount) + inventoryReportModels.Sum(x => x.Disc), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double TotalAddOn
        {
            get
            {
                return Math.Round(inventoryReportModels.Sum(x => x.AddOn), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double TotalFreight
        {
            get
            {
                return Math.Round(inventoryReportModels.Sum(x => x.Freight), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double TotalRoundoff
        {
            get
            {
                return Math.Round(inventoryReportModels.Sum(x => x.Roundoff), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double GrandTotal
        {
            get
            {
                return Math.Round(inventoryReportModels.Sum(x => x.TotalAmount), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double TotalCubic
        {
            get
            {
                return Math.Round(inventoryReportModels.Sum(x => x.Cubic), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double TotalCess
        {
            get
            {
                return Math.Round(inventoryReportModels.Sum(x => x.CessAmt), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        /// <summary>
        /// Raises the same notifications as AddInventoryReport, for callers that change rows or the
        /// collection directly.
        /// </summary>
        public void RefreshFooter()
        {
            OnPropertyChanged(nameof(inventoryReportModels));
            OnPropertyChanged(nameof(TotalAmount));
            OnPropertyChanged(nameof(TotalTaxAmt));
            OnPropertyChanged(nameof(TotalDisc));
            OnPropertyChanged(nameof(TotalAddOn));
            OnPropertyChanged(nameof(TotalFreight));
            OnPropertyChanged(nameof(TotalRoundoff));
            OnPropertyChanged(nameof(GrandTotal));
            OnPropertyChanged(nameof(TotalCubic));
            OnPropertyChanged(nameof(TotalCess));
        }
        /// <summary>
        /// Single scratch row that PurchaseReturnLoad fills field by field before each
        /// AddInventoryReport.
        /// </summary>
        [ObservableProperty]
        private InventoryReportModel _invReportTemp = new InventoryReportModel();
        /// <summary>
        /// Holds the search date range and the account and cost centre loaders used by Initialize
        /// and PurchaseReturnLoad.
        /// </summary>
        [ObservableProperty]
        private PurchaseReportSearch _purchaseSear = new PurchaseReportSearch();
    }
}
