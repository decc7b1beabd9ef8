/*
 * Lists damage entries from the inventory table for a date range and narrows them by status and
 * search text for display. LoadDamageData fills DamageReportList through LoadDamageReport and then
 * signals the computed views. DamageReportList1 filters the raw list by Ref against the chosen
 * status, DamageReportListMain filters that result by item name or uid, and the two totals sum
 * over the final view. loadDamagestatus supplies the status choices, and one static DamageReportVM
 * instance is exposed through _damageReportVM, so all users share one state.
 */
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM
{
    public partial class DamageVM
    {
        /// <summary>
        /// Created once when DamageVM is first used, so its search dates and access flags are fixed
        /// at that moment unless they are set later.
        /// </summary>
        static public DamageReportVM _damageReportVM { get; set; } = new DamageReportVM();
        public partial class DamageReportVM : System.ComponentModel.INotifyPropertyChanged
        {
            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

            /// <summary>
            /// Starts from the print right in the shared access limits, and the setter skips
            /// notification when the value does not change.
            /// </summary>
            bool _printView = PelbevanPref._accessLimit.Miscelle.PrintPower;
            [JsonIgnore]
            public bool PrintView 
            { 
                get => _printView;
                set
                {
                    if (_printView == value) return;
                    _printView = value;
                    OnPropertyChanged(nameof(PrintView));
                }
            }
            /// <summary>
            /// Follows the same pattern as PrintView, seeded from the export right.
            /// </summary>
            bool _ExcelView = PelbevanPref._accessLimit.Miscelle.ExportPower;
            [JsonIgnore]
            public bool ExcelView 
            { 
                get => _ExcelView; 
                set
                {
                    if (_ExcelView == value) return;
                    _ExcelView = value;
                    OnPropertyChanged(nameof(ExcelView));
                }
            }
            /// <summary>
            /// The default range runs from the report start date derived from today up to today.
            /// </summary>
            InventoryListModel _inventoryList = new InventoryListModel { PurchaseSear = { DateFrom = ZendeRixHelper.GetReportStartDate(DateTime.Today), DateTo = DateTime.Today } };
            public InventoryListModel InventoryList
            {
                get => _inventoryList;
                set
                {
                    if (_inventoryList != value)
                    {
                        _inventoryList = value;
                        OnPropertyChanged(nameof(InventoryList));
                    }
                }
            }
            /// <summary>
            /// view model Damage
            /// </summary>
            public ObservableCollection<InvetoryItem> DamageReportList { get; set; } = new ObservableCollection<InvetoryItem>();

            public ObservableCollection<string> DamageStatusList { get; set; } = new ObservableCollection<string>();

            /// <summary>
            /// Stores a shallow copy, so later scalar edits to the caller's item do not reach the
            /// listed row.
            /// </summary>
            public void AddDamageList(InvetoryItem InventoryItem)
            {
                DamageReportList.Add(InventoryItem.ShallowCopy());
                OnPropertyChanged(nameof(DamageReportList));
            }
            /// <summary>
            /// The filtered list and both totals are computed getters with no notification of their
            /// own, so they are raised here after the reload; DamageReportList1 is not raised.
            /// </summary>
            public async Task LoadDamageData()
            {
                await LoadDamageReport();
                OnPropertyChanged(nameof(DamageReportListMain));
                OnPropertyChanged(nameof(Total_WPDamage));
                OnPropertyChanged(nameof(Total_SPDamage));
            }
            /// <summary>
            /// purchase Sear Filter
            /// </summary>
            public IEnumerable<InvetoryItem> DamageReportList1
            {
                get
                {
                    // An empty status, or "all" in any letter case, leaves the list unfiltered.
                    // Any other value must equal Ref exactly; for example, "Dead" keeps only rows
                    // whose Ref is "Dead".
                    if (!string.IsNullOrEmpty(InventoryList.PurchaseSear.BillStatus) && InventoryList.PurchaseSear.BillStatus.ToLower() != "all")
                        return DamageReportList.Where(inv => inv.Ref == InventoryList.PurchaseSear.BillStatus).ToList();

                    return DamageReportList.ToList();
                }
            }
            public IEnumerable<InvetoryItem> DamageReportListMain
            {
                get
                {
                    // Search text is matched case-insensitively as a substring of Itemname or uid,
                    // after the status filter has run.
                    if (!string.IsNullOrEmpty(InventoryList.PurchaseSear.SearchBill))
                        return DamageReportList1.Where(inv => inv.Itemname.ToLower().Contains(InventoryList.PurchaseSear.SearchBill.ToLower()) || inv.uid.ToLower().Contains(InventoryList.PurchaseSear.SearchBill.ToLower())).ToList();

                    return DamageReportList1.ToList();
                }
            }
            public async Task LoadDamageReport()
            {
                try
                {
                    // BETWEEN includes both ends of the range; the end is sent with its time (the
                    // last second of the end day), so that day's entries are in. Only the columns
                    // read below are taken: damage rows keep zero mfg/exp dates, which the table
                    // cannot hold.
                    var dataTable = await PelbeVanDb.MySQLSelectAdaAsync("SELECT `uid`,`slno`,`Date`,`Qty`,`Itemname`,`Tax`,`ItemBuyingPrice`,`ItemSellingPrice`,`Supplier`,`InvId`,`InvNo`,`mrp`,`Notes`,`Ref`,`moredetails` FROM `inventory` WHERE `Mode`='Damage' AND `Ref` != 'Disable' AND ( `Date` BETWEEN '" + InventoryList.PurchaseSear.DateFrom.ToString("yyyy-MM-dd") + @"'
                            AND '" + InventoryList.PurchaseSear.DateTo.ToString("yyyy-MM-dd HH:mm:ss") + "' ) ");
                    // The list is cleared only after the query returns, so a query that throws
                    // leaves the previous rows in place.
                    DamageReportList.Clear();
                    if (dataTable != null && dataTable.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dataTable.Rows)
                        {
                            var InventoryItem = new InvetoryItem
                            {
                                uid = dr["uid"].ToString() ?? string.Empty,
                                SlNo = dr["slno"].ToString()?.ConvertToInt() ?? 1,
                                Date = DateTime.Parse(dr["Date"].ToString() ?? string.Empty),
                                Qty = (dr["Qty"].ToString()?.ToDouble() ?? 0) * -1,
                                ie = false,
                                iie = true,
                                Itemname = dr["Itemname"].ToString() ?? string.Empty,
                                Tax = dr["Tax"].ToString()?.ToDouble() ?? 0,
                                BuyingPriceDummy = Math.Round(dr["ItemBuyingPrice"].ToString()?.ToDouble() ?? 0, 3),
                                ItemSellingPrice = Math.Round(dr["ItemSellingPrice"].ToString()?.ToDouble() ?? 0, 3),
                                Supplier = dr["Supplier"].ToString() ?? string.Empty,
                                invid = dr["InvId"].ToString() ?? string.Empty,
                                InvNo = dr["InvNo"].ToString() ?? string.Empty,
                                MRP = dr["mrp"].ToString()?.ToDouble() ?? 0,
                                Notes = dr["Notes"].ToString() ?? string.Empty,
                                Ref = dr["Ref"].ToString() ?? string.Empty
                            };
                            // moredetails is parsed only when it is valid JSON, and a null result
                            // becomes an empty inventoryMoreModel. Otherwise invModel keeps its
                            // initial value.
                            if(dr["moredetails"].ToString()?.IsValidJson() == true)
                                InventoryItem.invModel = JsonConvert.DeserializeObject<inventoryMoreModel>(dr["moredetails"].ToString()??"{}") ?? new inventoryMoreModel();
                            InventoryItem.ChengeAll();
                            AddDamageList(InventoryItem.ShallowCopy());
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().Debug(ex.Message);
                }
            }
            /// <summary>
            /// sum of Buying Price
            /// </summary>
            public double Total_WPDamage
            {
                get
                {
                    // Each line is rounded to two decimals before summing; for example,
                    // BuyingPriceDummy 1.234 and Qty 3 give 3.702, which is counted as 3.7.
                    return DamageReportListMain.Sum(inv => Math.Round(inv.BuyingPriceDummy * inv.Qty, 2));
                }
            }
            public double Total_SPDamage
            {
                get
                {
                    // Applies the same rounding rule to selling value, over the same filtered
                    // rows.
                    return DamageReportListMain.Sum(inv => Math.Round(inv.ItemSellingPrice * inv.Qty, 2));
                }
            }
            public void loadDamagestatus()
            {
                var dataTable = PelbeVanDb.MySQLSelectAda("SELECT * FROM `damagestatusadd`");
                DamageStatusList.Clear();
                // Three fixed choices come first, and "All" is the value DamageReportList1 treats
                // as no filter. The status column of each row returned from damagestatusadd
                // follows, in the order the rows come back.
                DamageStatusList.Add("All");
                DamageStatusList.Add("Dead");
                DamageStatusList.Add("Replaced");
                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    foreach (DataRow dr in dataTable.Rows)
                    {
                        DamageStatusList.Add(dr["status"].ToString() ?? string.Empty);
                        OnPropertyChanged(nameof(DamageStatusList));
                    }
                }
            }

            /// <summary>Reads the damage entries of the search period again (Enter in the search box of 001 Pages/Stock/DamageReport).</summary>
            public ICommand SearchBtn => new ZendeRix.Models.RelayCommand(async _ => await LoadDamageData());
        }
    }
}
