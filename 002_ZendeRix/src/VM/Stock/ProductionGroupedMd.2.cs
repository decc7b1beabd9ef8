/*
 * A view model for one group of production rows that share a ProductionId. It shows the group's
 * date range and totals, opens the group for editing, and disables it. For editing, it loads each
 * row's full production, then adds the stored details and extra expenses before passing the result
 * to the production editor. Disabling marks the preproduction rows as 'Disable', reverses the
 * stock movements recorded on each loaded production, and recomputes item costs. Call RefereshUI
 * after GroupedProduction changes, or the date range and totals will not update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.CSharp;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.PProduction;
using ZendeRix.Models.Sealed;
using System.Diagnostics;
using System.Windows.Input;
using static ZendeRix.Models.ThemeManager;

namespace ZendeRix.VM.Stock {
    public partial class ProductionGroupedMd : ObservableObject {

        #region Properties

        [ObservableProperty]
        string _productionId = string.Empty;

        /// <summary>
        /// Stops DisableProduction from running twice at the same time. It is set before the
        /// database work and cleared on each normal return after that point.
        /// </summary>
        private bool _isLoading = false;

        public List<StockAvailableModel> PreviousStockAvailable { get; set; } = [];

        [ObservableProperty]
        private bool _isDisabled = false;

        [ObservableProperty]
        private string _dateRange = string.Empty;

        [ObservableProperty]
        private List<ProductionSearchMain> _groupedProduction = new();

        #endregion
        /// <summary>
        /// Each read of this property creates a new command instance.
        /// </summary>
        public IAsyncCommand EditProductionCommand => new RelayCommandAsync(async (_) => await OpenEditProduction());

        /// <summary>
        /// Loads every grouped row's production by its idx, in list order. ProductionId is set
        /// before LoadMoredetailsAndExpence because that method queries by the id and skips all
        /// work when the id is empty.
        /// </summary>
        private async Task OpenEditProduction() {
            ZendeRix.Models.PProduction.ProductionVM _selectedProduction = new();

            foreach (ProductionSearchMain groupedRow in GroupedProduction) {
                ZendeRix.Models.PProduction.ProductionMain pltemp = new();
                await pltemp.LoadProduction(groupedRow.idx);
                _selectedProduction.prodLis.prodList.Add(pltemp);
            }

            _selectedProduction.ProductionId = ProductionId;
            await LoadMoredetailsAndExpence(_selectedProduction);
            _selectedProduction.IsEdit = true;

            PelbeVanMainHelper2.GetService().OpenProduction(_selectedProduction);
        }

        public void AddPreviousStockAvailable(StockAvailableModel data) {
            PreviousStockAvailable.Add(data.ShallowCopy());
        }
        public ICommand DeleteProductionCommand => new RelayCommandAsync(async (_) => await DisableProduction());

        private async Task DisableProduction() {

            // An empty id returns before the user is asked anything.
            if (string.IsNullOrEmpty(ProductionId)) {
                return;
            }
            MessageBoxResult result = await MessageBox2.GetService().ShowMD($"Are you sure want to disable this production for {ProductionId}?", "Disable production", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) {
                return;
            }
            // The busy check comes after the prompt, so a second click during a disable still
            // shows the dialog and then does nothing.
            if (_isLoading) {
                return;
            }
            _isLoading = true;
            List<ProductionMain> productions = [];
            string getLastStock = $@"SELECT `id` FROM `preproduction` WHERE `production_id` = '{MySqlConnector.MySqlHelper.EscapeString(ProductionId)}';";
            bool count = false;
            List<ItemsMain> _itemsToUpdate = [];
            List<ItemStockCheckMd> _stockCheck = [];
            // Loads each preproduction row with this production id in full. The stock-check
            // entry's uniqueId is written into prodname so the results of GetCurrentStock can be
            // matched back to the right production.
            await foreach (Preproduction data in PelbeVanDb.MySQLStreamAsync<Preproduction>(getLastStock, (r) => new Preproduction {
                Id = r.GetInt32("id")
            })) {
                count = true;
                ProductionMain _tempId = new();
                await _tempId.LoadProduction($"{data.Id}");
                ItemStockCheckMd temp = new ItemStockCheckMd(_tempId.PrdId);
                _tempId.prodname = temp.uniqueId;
                _stockCheck.Add(temp);
                productions.Add(_tempId);
            }
            // With no rows there is nothing to disable, so the busy flag is cleared and the method
            // returns.
            if (!count) {
                _isLoading = false;
                return;
            }
            await PelbeVanItemHelper.GetCurrentStock(_stockCheck);
            foreach (ItemStockCheckMd prod in _stockCheck) {
                ProductionMain? p = productions.FirstOrDefault(x => x.prodname == prod.uniqueId);
                if (p != null) {
                    ItemsMain? i = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == prod.uid);
                    if (i != null) {
                        // Recomputes the cost as if this production had not happened: stock value
                        // minus the production's totalBp, divided by stock minus its PrdQty.
                        // Example: 100 in stock at cost 5 (value 500), with totalBp 120 for 20
                        // units, gives (500 - 120) / (100 - 20) = 4.75. When stock equals PrdQty
                        // the divisor is zero, and the infinite or NaN result is rejected below.
                        double _itemCost = ((prod.Stock * i.cost) - p.ProductMore.production.totalBp) / (prod.Stock - p.ProductMore.production.PrdQty);
                        // A zero or non-finite result keeps the current cost, and the item is not
                        // queued for saving.
                        if (_itemCost != 0 && double.IsFinite(_itemCost)) {
                            i.cost = _itemCost;
                            _itemsToUpdate.Add(i);
                        }

                    }
                }
            }
            // The stock records are collected before the status update so they can be reversed
            // once that update succeeds.
            List<StockAvailableModel> totalItems = productions.SelectMany(x => x.PreviousStockAvailable).ToList();
            bool updateQuery = await PelbeVanDb.MySQLWorkAsync($"UPDATE `preproduction` SET `status`='Disable'  WHERE `production_id` = '{MySqlConnector.MySqlHelper.EscapeString(ProductionId)}'; ");
            if (updateQuery) {
                await PelbeVanItemHelper.InsertUserLogs(ProductionId, 0, "Production", "preproduction", "Disable", true);
                // Stock is adjusted only after the status update succeeds. Each nonzero amount has
                // its sign flipped, so posting the records cancels the production's effect. The
                // lambda returns true so that All visits every record.
                totalItems.All(x => {//reverse the qty                 
                    x.Stock_in = x.Stock_in != 0 ? (x.Stock_in * -1) : 0;
                    x.Stock_out = x.Stock_out != 0 ? (x.Stock_out * -1) : 0;
                    x.Stock_in_hold = x.Stock_in_hold != 0 ? (x.Stock_in_hold * -1) : 0;
                    x.Stock_out_hold = x.Stock_out_hold != 0 ? (x.Stock_out_hold * -1) : 0;
                    return true;
                });
                await PelbeVanItemHelper.UpdateStockAvailable(totalItems);

                //RECAL the price
                if (_itemsToUpdate.Any()) {
                    foreach (ItemsMain items in _itemsToUpdate) {
                        await items.UpdateToDB(false, true);
                    }
                    await PelbeVanItemHelper.LoadItems();
                    await PelbeVanItemHelper.RefreshItemStock(true);
                }


                // IsDisabled is set only when the status update succeeded.
                IsDisabled = true;
            } else {
                MessageBox2.GetService().Debug($"Failed to disable production {ProductionId}", "");
                _isLoading = false;
            }
            _isLoading = false;
        }
        public void RefereshUI() {
            // A single distinct date shows that date, several dates show "min to max", and a null
            // or empty list clears the range. An empty list gives a distinct count of 0, so it
            // falls through to the last branch.
            if (GroupedProduction != null && GroupedProduction.Select(x => x.ProductionDate).Distinct().Count() == 1) {
                DateRange = GroupedProduction.First().ProductionDate.ToString("yyyy-MM-dd");
            } else if (GroupedProduction != null && GroupedProduction.Count > 0) {
                DateRange = $"{GroupedProduction.Min(x => x.ProductionDate).ToString("yyyy-MM-dd")} to {GroupedProduction.Max(x => x.ProductionDate).ToString("yyyy-MM-dd")}";
            } else {
                DateRange = string.Empty;
            }
            // The totals are computed from GroupedProduction and raise no change notice of their
            // own, so they are raised here.
            OnPropertyChanged(nameof(TotalQuantity));
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(TotalExpense));
            OnPropertyChanged(nameof(TotalCost));
        }
        public double TotalQuantity => GroupedProduction.Sum(x => x.Quantity);
        public double TotalCount => GroupedProduction.Count();
        public double TotalExpense => GroupedProduction.Sum(x => x.Expense);
        public double TotalCost => GroupedProduction.Sum(x => x.Cost);

        /// <summary>
        /// Reads the MoreDetails JSON for the production id. Invalid JSON leaves the view model
        /// unchanged. Valid JSON replaces ProductionMore and loads each listed expense. A blank
        /// ExpenseType is filled from cosMore.Mode, or with "Expense" if that is empty. Copies of
        /// the expenses are added to the view model, and ReloadAdditionalExpence then runs even
        /// when the id list is empty.
        /// </summary>
        public async Task LoadMoredetailsAndExpence(Models.PProduction.ProductionVM _editVM) {
            if (!string.IsNullOrEmpty(_editVM.ProductionId)) {
                string mdjson = await PelbeVanDb.MySQLStringAsync($" SELECT `MoreDetails` FROM moredetails WHERE `Table` = 'preproduction' AND `mode` = 'production' AND RefNo ='{MySqlConnector.MySqlHelper.EscapeString(_editVM.ProductionId)}'; ");
                if (ZendeRixHelper.IsValidJson(mdjson)) {
                    _editVM.ProductionMore = JsonConvert.DeserializeObject<Models.PProduction.ProductionMoreDetails>(mdjson);
                    ExpenceReportMain expMain = new();
                    if (_editVM.ProductionMore?.AdditionalExpenseIdList?.Any() == true) {
                        foreach (var expId in _editVM.ProductionMore.AdditionalExpenseIdList) {
                            // A null id is passed on as an empty string.
                            expMain.AddExpenceIdList(expId ?? "");
                        }

                        await PelbeVanFinanceHelper2.LoadExpenceReport(expMain);
                        foreach (ExpenceEntryModel data in expMain.expenceList) {
                            if (string.IsNullOrEmpty(data.ExpenseType)) {
                                data.ExpenseType = !string.IsNullOrEmpty(data.cosMore?.Mode) ? data.cosMore.Mode : "Expense";
                            }
                            _editVM.AdditionalExpence.AddExptolist(data.ShallowCopy());
                        }
                    }
                    _editVM.ReloadAdditionalExpence();
                    expMain = null;
                }
            }
        }

    }
}
