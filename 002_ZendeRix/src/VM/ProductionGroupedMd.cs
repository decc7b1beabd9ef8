/*
 * A view model for one production id whose rows are grouped together. It exposes those rows, their
 * totals and a date range, plus commands to edit or disable the whole group. Because the totals
 * are plain getters, RefereshUI must be called after GroupedProduction changes so that DateRange
 * is set and the totals raise change notices. Editing loads each row into a new ProductionVM, adds
 * more details and extra expenses, then opens it. Disabling reloads the rows from the database,
 * recalculates item costs from current stock, marks the rows Disable, reverses their stock
 * movements and saves.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.PProduction;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM
{
    public partial class ProductionGroupedMd: ObservableObject
    {
        /// <summary>
        /// Guards DisableProduction against running twice at once. It is set only after
        /// confirmation, so a second click during the database awaits returns early.
        /// </summary>
        bool _isLoading;
        [ObservableProperty]
        private bool _isDisabled;
        [ObservableProperty]
        private string _productionId = string.Empty;
        [ObservableProperty]
        private string _dateRange = string.Empty;
        [ObservableProperty]
        private List<ProductionSearchMain> _groupedProduction = new List<ProductionSearchMain>();

        /// <summary>
        /// The totals are recalculated on every read. Assigning GroupedProduction notifies only
        /// that property, which is why RefereshUI raises these four names.
        /// </summary>
        public double TotalQuantity => GroupedProduction.Sum(x => x.Quantity);
        public double TotalCount => GroupedProduction.Count();
        public double TotalExpense => GroupedProduction.Sum(x => x.Expense);
        public double TotalCost => GroupedProduction.Sum(x => x.Cost);

        /// <summary>
        /// A new RelayCommand is built each time this property is read.
        /// </summary>
        public ICommand EditProductionCommand => new RelayCommand(async _ => await OpenEditProduction());
        private async Task OpenEditProduction()
        {
            ProductionVM _selectedProduction = new ProductionVM();
            // Each row is loaded by its idx in list order, so prodList keeps the order of
            // GroupedProduction.
            foreach (var item in GroupedProduction)
            {
                ProductionMain prod = new ProductionMain();
                await prod.LoadProduction(item.idx);
                _selectedProduction.prodLis.prodList.Add(prod);
            }
            _selectedProduction.ProductionId = ProductionId;
            // More details are looked up by the view model's ProductionId, so it has to be
            // assigned on the line above first.
            await LoadMoredetailsAndExpence(_selectedProduction);
            _selectedProduction.IsEdit = true;
            PelbeVanMainHelper2.GetService().OpenProduction(_selectedProduction);
        }
     
        public ICommand DeleteProductionCommand => new RelayCommand(async _ => await DisableProduction());
       
        private async Task DisableProduction()
        {
         
            if (string.IsNullOrEmpty(ProductionId))
            {
                return;
            }
            // Only an explicit Yes goes on; any other answer leaves the production unchanged.
            if(await MessageBox2.GetService().ShowMD("Are you sure want to disable this production for "+ ProductionId + "?", "Disable production", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question )!=Constants.MessageBoxResult.Yes)
                {
                return;
            }

            if (_isLoading)
            {
                return;
            }
            _isLoading = true;
            string safeProductionId = MySqlConnector.MySqlHelper.EscapeString(ProductionId);
            List<ProductionMain> productions=new List<ProductionMain>();
            // The rows come from preproduction rather than GroupedProduction, so every row with
            // this production id is included. The id is escaped before it is put into the SQL
            // text. If there are no rows, the method clears the flag and stops.
            DataTable prodIds = await PelbeVanDb.MySQLSelectAdaAsync( $"SELECT `id` FROM `preproduction` WHERE `production_id` = '{safeProductionId}';");
            if (prodIds == null || prodIds.Rows.Count == 0)
            {
                _isLoading = false;
                return;
            }
            List<ItemsModel.ItemsMain> _itemsToUpdate = new List<ItemsModel.ItemsMain>();
            List<ItemStockCheckMd> _stockCheck = new List<ItemStockCheckMd>();
            foreach (DataRow item in prodIds.Rows)
            {
                ProductionMain _tempId = new ProductionMain();
                await _tempId.LoadProduction(item["id"].ToString());
                ItemStockCheckMd md = new ItemStockCheckMd(_tempId.PrdId);
                // prodname is overwritten with the stock check's uniqueId so that each stock
                // result can be matched back to its production in the next loop.
                _tempId.prodname=md.uniqueId;
                _stockCheck.Add(md);
                productions.Add(_tempId);
            }
            await PelbeVanItemHelper.GetCurrentStock(_stockCheck);
            foreach (var prod in _stockCheck)
            {
                var prods= productions.FirstOrDefault(x => x.prodname ==  prod.uniqueId);
                if( prods != null)
                {
                    var item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == prod.uid);
                    if (item != null)
                    {
                        // Takes this production's value and quantity out of the item's weighted
                        // average cost. Example: Stock 100 at cost 12, totalBp 400, PrdQty 40
                        // gives (1200 - 400) / 60 = 13.33. If Stock equals PrdQty the division
                        // gives Infinity or NaN, which is filtered out next. A zero result also
                        // keeps the old cost.
                        var _cost = (prod.Stock * item.cost - prods.ProductMore.production.totalBp) / (prod.Stock - prods.ProductMore.production.PrdQty);
                        if (_cost != 0 && !double.IsNaN(_cost) && !double.IsInfinity(_cost))
                        {
                            item.cost = _cost;
                            _itemsToUpdate.Add(item);
                        }
                    }
                }
            }
            // The previous stock movements are collected here so they can be negated only after
            // the status update succeeds.
            var sas =productions.SelectMany(x => x.PreviousStockAvailable).ToList();

            if (PelbeVanDb.MySQLWork($"UPDATE `preproduction` SET `status`='Disable'  WHERE `production_id` = '{safeProductionId}'; ", "", ""))
            {
                PelbeVanItemHelper.InsertUserLogs(ProductionId, 0, "Production", "preproduction", "Disable");
                // All is used only to run the lambda over every entry. It always returns true, so
                // no entry is skipped. Each non-zero movement changes sign, and zero stays zero.
                sas.All(x =>
                {
                    x.Stock_in = x.Stock_in != 0 ? x.Stock_in * -1 : 0;
                    x.Stock_out = x.Stock_out != 0 ? x.Stock_out * -1 : 0;
                    x.Stock_in_hold = x.Stock_in_hold != 0 ? x.Stock_in_hold * -1 : 0;
                    x.Stock_out_hold = x.Stock_out_hold != 0 ? x.Stock_out_hold * -1 : 0;
                   return true;
                });
                await PelbeVanItemHelper.UpdateStockAvailable(sas);
                // Items are saved and the item and stock caches reloaded only when at least one
                // cost was changed.
                if(_itemsToUpdate.Any())
                {
                    foreach (var item in _itemsToUpdate)
                    {
                       await item.UpdateToDB(false);
                    }
                    await PelbeVanItemHelper.LoadItems();
                    await PelbeVanItemHelper.RefreshItemStock();
                }
                // IsDisabled is set only when the database update succeeded.
                IsDisabled = true;
                   
            }
            else
            {
                MessageBox2.GetService().Debug("Failed to disable production " + ProductionId, "");
                _isLoading = false;
            }
            _isLoading = false;
        }
        public void RefereshUI()
        {
            // If every row has the same date, that date is shown; otherwise the range runs from
            // earliest to latest, e.g. "2024-01-03 to 2024-01-09". An empty list has zero distinct
            // dates and no rows, so it falls through to an empty string.
            if (GroupedProduction is not null && GroupedProduction.Select(x => x.ProductionDate).Distinct().Count() == 1)
            {
                DateRange = GroupedProduction.First().ProductionDate.ToString("yyyy-MM-dd");
            }
            else if (GroupedProduction is not null && GroupedProduction.Any())
            {
                DateRange = GroupedProduction.Min(x => x.ProductionDate).ToString("yyyy-MM-dd") + " to " + GroupedProduction.Max(x => x.ProductionDate).ToString("yyyy-MM-dd");
            }
            else
            {
                DateRange = string.Empty;
            }

            OnPropertyChanged(nameof(TotalQuantity));
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(TotalExpense));
            OnPropertyChanged(nameof(TotalCost));
        }

        /// <summary>
        /// Reads the JSON more details stored for the view model's production id and deserializes
        /// them into ProductionMore. It then loads the listed additional expenses and reloads them
        /// into the view model. An empty id or invalid JSON leaves the view model untouched.
        /// </summary>
        public async Task LoadMoredetailsAndExpence(ProductionVM _editVM)
        {
            if (!string.IsNullOrEmpty(_editVM.ProductionId))
            {
                var mdetails = await PelbeVanDb.MySQLStringAsync($" SELECT `MoreDetails` FROM moredetails WHERE `Table` = 'preproduction' AND `mode` = 'production' AND RefNo ='{MySqlConnector.MySqlHelper.EscapeString(_editVM.ProductionId)}'; ");
                if (ZendeRixHelper.IsValidJson(mdetails))
                {
                    _editVM.ProductionMore =Newtonsoft.Json.JsonConvert.DeserializeObject<ProductionMoreDetails>(mdetails);
                    ExpenceReportMain expenceReportMain = new ExpenceReportMain();
                    if (_editVM.ProductionMore?.AdditionalExpenseIdList?.Any()??false)
                    {
                        foreach (var item in _editVM.ProductionMore.AdditionalExpenseIdList)
                        {
                            expenceReportMain.AddExpenceIdList($"{item}");
                        }
                        await PelbeVanFinanceHelper2.LoadExpenceReport(expenceReportMain);
                        foreach (var item in expenceReportMain.expenceList)
                        {
                            // Copies are added, so the view model's expense entries are separate
                            // objects from those in the report's list.
                            _editVM.AdditionalExpence.AddExptolist(item.ShallowCopy());
                        }
                     
                    }
                    _editVM.ReloadAdditionalExpence();
                    expenceReportMain =null;
                }
            }
        }
    }


    /// <summary>
    /// One production row as found by a search. idx is the key that LoadProduction loads by.
    /// Quantity, Expense and Cost feed the group totals, and ProductionDate feeds the date range,
    /// defaulting to DateTime.MinValue.
    /// </summary>
    public class ProductionSearchMain
    {
        public string idx { get; set; }
        public string ProductionId { get; set; } = string.Empty;
        public string ItemId { get; set; } = string.Empty;
        public string ProductionName { get; set; }=string.Empty;
        public string BatchNo { get; set; }=string.Empty;
        public DateTime ProductionDate { get; set; }=DateTime.MinValue;
        public DateTime? MfgDate { get; set; }
        public DateTime? ExpDate { get; set; }
        public double Quantity { get; set; }
        public double Expense { get; set; }
        public double Cost { get; set; }
    }
}
