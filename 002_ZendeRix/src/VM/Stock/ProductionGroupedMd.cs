/*
 * Represents one grouped production row in a stock grid, holding the ProductionSearchMain records
 * that share a production id. RefereshUI derives the displayed date range, posted and pending
 * flags, aggregated QC status, tiny packs and totals from that list, and raises change
 * notifications for the computed properties. The commands open the edit or post-production popups
 * through PelbeVanMainHelper2. Editing loads each grouped record's ProductionMain, its
 * more-details JSON and its additional expenses into a new ProductionVM. Disabling asks for
 * confirmation and loads every preproduction row for the id. It recomputes affected item costs
 * from current stock, flags the rows disabled, negates posted stock-available entries and then
 * saves the costs and reloads items.
 */
using Microsoft.CSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.PProduction;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.Sealed;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// One row of the master grid. Lightweight projection of a ProductionSearchMain plus
    /// per-row UI state (loading flag, disabled flag, status colors).
    /// </summary>
    public partial class ProductionGroupedMd : ObservableObject
    {
        /// <summary>
        /// Set while DisableProduction runs, so a second call that reaches the check while the
        /// first is still awaiting returns without doing anything.
        /// </summary>
        private bool _isLoading;

        [ObservableProperty] private bool _isDisabled;

        [ObservablePropertyAttribute] private string _productionId = string.Empty;

        /// <summary>
        /// RefereshUI makes this true only when every grouped record is posted or the group is
        /// empty; DisableProduction reverses stock entries only when it is true.
        /// </summary>
        [ObservablePropertyAttribute, NotifyPropertyChangedFor(nameof(CanPostProduction))]
        private bool _isStockPosted = true;

        [ObservablePropertyAttribute] private string _dateRange = string.Empty;

        /// <summary>
        /// All five QC flags are computed from this string, so each change notifies them.
        /// </summary>
        [ObservablePropertyAttribute]
        [NotifyPropertyChangedFor(nameof(HasQualityCheckStatus))]
        [NotifyPropertyChangedFor(nameof(IsQcApproved))]
        [NotifyPropertyChangedFor(nameof(IsQcPartial))]
        [NotifyPropertyChangedFor(nameof(IsQcRejected))]
        [NotifyPropertyChangedFor(nameof(IsQcDefault))]
        private string _qualityCheckStatus = string.Empty;

        /// <summary>
        /// Taken from the first grouped record that has any packs; packs of later records are not
        /// merged in.
        /// </summary>
        [ObservablePropertyAttribute, NotifyPropertyChangedFor(nameof(HasTinyPacks))]
        private List<PostProductionPackModel> _tinyPacks = new List<PostProductionPackModel>();

        /// <summary>
        /// Source records for this row; RefereshUI must run after it changes, and the totals assume
        /// it is not null.
        /// </summary>
        [ObservablePropertyAttribute] private List<ProductionSearchMain> _groupedProduction = new List<ProductionSearchMain>();
        /// <summary>
        /// Filled through AddPreviousStockAvailable; DisableProduction reverses the loaded
        /// productions' own PreviousStockAvailable lists, not this one.
        /// </summary>
        public List<StockAvailableModel> PreviousStockAvailable { get; set; } = new List<StockAvailableModel>();

        /// <summary>
        /// RefereshUI sets this when any grouped record is still pending post-production.
        /// </summary>
        [ObservablePropertyAttribute, NotifyPropertyChangedFor(nameof(CanPostProduction))]
        private bool _pendingPostProduction;

        // Post-production actions visibility for this row.
        public bool ShowPostProdActions { get; set; }

        // Gates both the grid "Post Prod" button and the context-menu item.
        public bool CanPostProduction =>
            ShowPostProdActions && !IsDisabled &&
            PelbevanPref._accessLimit?.stock?.PostProduction == true;


        /// <summary>
        /// Each read of these properties builds a new command instance.
        /// </summary>
        public IAsyncCommand EditProductionCommand => new RelayCommandAsync(async _ => await OpenEditProduction());
        public IAsyncCommand PostProductionCommand => new RelayCommandAsync(async _ => await OpenPostProduction());

        // Opens the post-production popup for this row.
        Task OpenPostProduction()
        {
            // Checked again when the command runs, because the command is built with only an
            // action, so a bound control can still invoke it.
            if (!CanPostProduction)
            {
                MessageBox2.GetService().Alert("Post production is not available for this record.", "", MessageType.Notification);
                return Task.CompletedTask;
            }
            PelbeVanMainHelper2.GetService().OpenPostProduction(this);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Loads the full ProductionMain of each grouped record one after another by idx, collects
        /// them in prodLis.prodList, then adds more-details and expenses before opening the editor.
        /// </summary>
        async Task OpenEditProduction()
        {
            var _selectedProduction = new ProductionVM();
            foreach (var GroupedProductionModel in GroupedProduction!)
            {
                ProductionMain _production = new ProductionMain();
                await _production.LoadProduction(GroupedProductionModel.idx);
                _selectedProduction.prodLis.prodList!.Add(_production);
            }
            // Must be set before the next call, which reads ProductionId and does nothing when it
            // is empty.
            _selectedProduction.ProductionId = ProductionId;
            await LoadMoredetailsAndExpence(_selectedProduction);
            _selectedProduction.IsEdit = true;

            PelbeVanMainHelper2.GetService().OpenProduction(_selectedProduction);
        }



        /// <summary>
        /// Runs DisableProduction, which sets the rows' status to Disable rather than removing
        /// them.
        /// </summary>
        public ICommand DeleteProductionCommand => new RelayCommandAsync(async _ => await DisableProduction());

        // -------------------------------------------------------------------
        //  Disable the whole (grouped) production: flag every preproduction row, reverse the
        //  posted stock-available entries and recompute the affected items' buying price,
        //  then mark the group disabled in the grid.
        // -------------------------------------------------------------------
        private async Task DisableProduction()
        {
            // Without an id there is nothing to match, so no prompt is shown.
            if (string.IsNullOrEmpty(ProductionId))
                return;
            var _result = await MessageBox2.GetService().ShowMD($"Are you sure want to disable this production for {ProductionId}?",
                "Disable production", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (_result != MessageBoxResult.Yes)
                return;
            if (_isLoading) return;
            _isLoading = true;

            // 1) Collect the production rows of this group.
            var productions = new List<ProductionMain>();
            // Selects every preproduction row of this group; the id is escaped before being placed
            // in the query text.
            string Querry =
                "SELECT `id` FROM `preproduction` WHERE `production_id` = '" + MySqlConnector.MySqlHelper.EscapeString(ProductionId) + "';";
            List<ItemsMain> _itemsToUpdate = new List<ItemsMain>();
            List<ItemStockCheckMd> _stockCheck = new List<ItemStockCheckMd>();
            bool found = false;
            // Each row's production is loaded in turn, and an ItemStockCheckMd is built from its
            // PrdId to fetch that product's current stock.
            await foreach (var res in PelbeVanDb.MySQLStreamAsync<Preproduction>(Querry, r => new Preproduction { Id = r.GetInt32("id") }))
            {
                found = true;
                ProductionMain production = new ProductionMain();
                await production.LoadProduction(res.Id.ToString());
                var stockCheck = new ItemStockCheckMd(production.PrdId);
                // prodname is overwritten with the check's uniqueId so each stock result can be
                // matched back to its production below.
                production.prodname = stockCheck.uniqueId;
                _stockCheck.Add(stockCheck);
                productions.Add(production);
            }

            // No rows for the id: the busy flag is cleared and nothing is changed.
            if (!found)
            {
                _isLoading = false;
                return;
            }

            // The whole check list is passed at once; the loop below then reads each entry's Stock
            // and uid.
            await PelbeVanItemHelper.GetCurrentStock(_stockCheck);
            foreach (var prod in _stockCheck)
            {
                ProductionMain _tempMain = productions.FirstOrDefault(x => x.prodname == prod.uniqueId);
                if (_tempMain != null)
                {
                    ItemsMain _itemOne = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == prod.uid);
                    if (_itemOne != null)
                    {
                        // Work out the corrected buying price: strip the disabled production's
                        // cost from the current value; if that yields zero, keep the row unchanged.
                        double price = (prod.Stock * _itemOne.cost - _tempMain.ProductMore.production.totalBp) / (prod.Stock - _tempMain.ProductMore.production.PrdQty);
                        // A zero, NaN or infinite result leaves the item's cost as it is and keeps
                        // it out of the save list.
                        if (price == 0 || double.IsNaN(price) || double.IsInfinity(price))
                            continue;
                        _itemOne.cost = price;
                        _itemsToUpdate.Add(_itemOne);
                    }
                }
            }
            // Flattened from every loaded production before the status update, so all their
            // entries can be reversed together.
            var totalItems = productions.SelectMany(x => x.PreviousStockAvailable).ToList();
            // Stock reversal and cost saves happen only after the status update reports success.
            if (await PelbeVanDb.MySQLWorkAsync("UPDATE `preproduction` SET `status`='Disable'  WHERE `production_id` = '" + MySqlConnector.MySqlHelper.EscapeString(ProductionId) +
                                "'; "))
            {
                await PelbeVanItemHelper.InsertUserLogs(ProductionId, 0, "Production", "preproduction", "Disable", true);
                if (IsStockPosted)
                {
                    // All is used only to visit every element, since the lambda always returns
                    // true; each nonzero quantity is negated (Stock_in 5 becomes -5) so posting
                    // them offsets the original entries, and zeros stay zero.
                    totalItems.All(x =>
                    {
                        x.Stock_in = x.Stock_in != 0 ? x.Stock_in * -1 : 0;
                        x.Stock_out = x.Stock_out != 0 ? x.Stock_out * -1 : 0;
                        x.Stock_in_hold = x.Stock_in_hold != 0 ? x.Stock_in_hold * -1 : 0;
                        x.Stock_out_hold = x.Stock_out_hold != 0 ? x.Stock_out_hold * -1 : 0;
                        return true;
                    });
                    await PelbeVanItemHelper.UpdateStockAvailable(totalItems);
                }

                if (_itemsToUpdate.Any())
                {
                    foreach (ItemsMain model in _itemsToUpdate)
                    {
                        // Items are saved one at a time with the arguments shown.
                        await model.UpdateToDB(false, true);
                    }

                    // Reloading after the saves makes the cached item list and stock reflect the
                    // new costs.
                    await PelbeVanItemHelper.LoadItems();
                    await PelbeVanItemHelper.RefreshItemStock(true);
                }

                // Marks the row disabled in the grid only on success.
                IsDisabled = true;
            }
            else
            {
                // On failure only a debug message is shown; no stock or cost change has been made.
                MessageBox2.GetService().Debug("Failed to disable production " + ProductionId);
                _isLoading = false;
            }
            _isLoading = false;
        }
        public bool HasTinyPacks => TinyPacks != null && TinyPacks.Count > 0;

        // Drives the per-production "QC verified" indicator on the Post Prod grid.
        public bool HasQualityCheckStatus => !string.IsNullOrWhiteSpace(QualityCheckStatus);
        /// <summary>
        /// IsQcDefault covers any non-blank status that is not approved, partial or rejected.
        /// </summary>
        public bool IsQcApproved => PostProductionLineVM.IsApprovedStatus(QualityCheckStatus);
        public bool IsQcPartial => PostProductionLineVM.IsPartialStatus(QualityCheckStatus);
        public bool IsQcRejected => string.Equals(QualityCheckStatus, "Rejected", StringComparison.OrdinalIgnoreCase);
        public bool IsQcDefault => HasQualityCheckStatus && !IsQcApproved && !IsQcPartial && !IsQcRejected;

        // Grid payload rule for the QC-verified display:
        //  - no packs / all Not Verified → hidden
        //  - all statuses approved → "Approved"
        //  - all statuses rejected → "Rejected"
        //  - all partial / approved or partial anywhere → "Partially Approved"
        //  - every other pack agrees on one status (e.g. hold) → that status
        //  - otherwise → "Partially Approved"
        public static string AggregateQualityCheckStatus(IList<ProductionSearchMain>? items)
        {
            // Statuses are normalized first. Example: Hold, Not Verified, Hold has no approved or
            // partial entry, so the distinct non-Not-Verified set is Hold and that is returned;
            // Rejected with Not Verified gives Rejected the same way, while Hold with Rejected
            // gives Partially Approved.
            if (items == null || items.Count == 0) return string.Empty;
            var statuses = items.Select(x => PostProductionLineVM.NormalizeStatus(x.QualityCheckStatus)).ToList();
            if (statuses.All(s => string.Equals(s, "Not Verified", StringComparison.OrdinalIgnoreCase))) return string.Empty;
            if (statuses.All(PostProductionLineVM.IsApprovedStatus)) return "Approved";
            if (statuses.All(s => string.Equals(s, "Rejected", StringComparison.OrdinalIgnoreCase))) return "Rejected";
            if (statuses.All(PostProductionLineVM.IsPartialStatus)) return "Partially Approved";
            if (statuses.Any(s => PostProductionLineVM.IsApprovedStatus(s) || PostProductionLineVM.IsPartialStatus(s)))
                return "Partially Approved";
            var distinct = statuses.Where(s => !string.Equals(s, "Not Verified", StringComparison.OrdinalIgnoreCase))
                                   .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return distinct.Count == 1 ? distinct[0] : "Partially Approved";
        }

        /// <summary>
        /// TotalCount is the number of grouped records, returned as a double.
        /// </summary>
        public double TotalQuantity => GroupedProduction!.Sum(x => x.Quantity);
        public double TotalCount => GroupedProduction!.Count();
        public double TotalExpense => GroupedProduction!.Sum(x => x.Expense);
        public double TotalCost => GroupedProduction!.Sum(x => x.Cost);

        /// <summary>
        /// Reads the MoreDetails JSON stored for the production id. The result is deserialized into
        /// ProductionMore only when it is valid JSON; otherwise the existing value is kept. The
        /// listed additional expenses are then loaded and added to the view model, and its expense
        /// totals are reloaded.
        /// </summary>
        public async Task LoadMoredetailsAndExpence(ProductionVM _editVM)
        {
            if (!string.IsNullOrEmpty(_editVM.ProductionId))
            {
                var _result = await PelbeVanDb.MySQLStringAsync(" SELECT `MoreDetails` FROM moredetails WHERE `Table` = 'preproduction' AND `mode` = 'production' AND RefNo ='" + MySqlConnector.MySqlHelper.EscapeString(_editVM.ProductionId) + "'; ");

                if (_result.IsValidJson())
                    _editVM.ProductionMore = JsonConvert.DeserializeObject<ProductionMoreDetails>(_result);
                ExpenceReportMain Temp_expenceReport = new ExpenceReportMain();
                if (_editVM.ProductionMore?.AdditionalExpenseIdList?.Any() == true)
                {
                    foreach (var data in _editVM.ProductionMore.AdditionalExpenseIdList)
                    {
                        // A null expense id is passed as an empty string.
                        Temp_expenceReport.AddExpenceIdList(data ?? "");
                    }
                    await PelbeVanFinanceHelper2.LoadExpenceReport(Temp_expenceReport);
                    foreach (var data in Temp_expenceReport.expenceList)
                    {
                        if (string.IsNullOrEmpty(data.ExpenseType))
                            data.ExpenseType = !string.IsNullOrEmpty(data.cosMore?.Mode) ? data.cosMore!.Mode : "Expense";
                        _editVM.AdditionalExpence.AddExptolist(data.ShallowCopy());
                    }
                }
                // Runs even when no expenses were added.
                _editVM.ReloadAdditionalExpence();
            }
        }


        /// <summary>
        /// Entries are added through ShallowCopy, so the caller's object itself is not stored.
        /// </summary>
        public void AddPreviousStockAvailable(StockAvailableModel data) => PreviousStockAvailable.Add(data.ShallowCopy());

        /// <summary>
        /// Recomputes every derived display value from GroupedProduction; call it after that list
        /// changes.
        /// </summary>
        public void RefereshUI()
        {
            if (GroupedProduction != null && GroupedProduction.Any())
            {
                // Display logic: if all production rows share a date, show that one date
                // Otherwise show the "min - max" span across them
                if (GroupedProduction.Select(x => x.ProductionDate).Distinct().Count() == 1)
                    DateRange = GroupedProduction.First().ProductionDate.ToString("yyyy-MM-dd");
                else
                    DateRange = GroupedProduction.Min(x => x.ProductionDate).ToString("yyyy-MM-dd") +
                                " to " + GroupedProduction.Max(x => x.ProductionDate).ToString("yyyy-MM-dd");
            }
            else
            {
                DateRange = string.Empty;
            }

            // A record counts as posted only when StockPosted equals true; an empty or null group
            // counts as posted.
            IsStockPosted = GroupedProduction == null || !GroupedProduction.Any() ||
                            GroupedProduction.All(x => x.StockPosted == true);
            // True when any production in this group is still pending post-production.
            PendingPostProduction = GroupedProduction?.Any(x => x.PendingPostProduction) == true;
            QualityCheckStatus = AggregateQualityCheckStatus(GroupedProduction);
            // Only the first record with packs supplies TinyPacks; an empty list is used when none
            // has any.
            var tinyProduction = GroupedProduction?.FirstOrDefault(x => (x.TinyPacks?.Count ?? 0) > 0);
            TinyPacks = tinyProduction?.TinyPacks ?? new List<PostProductionPackModel>();
            // The computed properties have no generated notifications of their own, so they are
            // raised here after the values are updated.
            OnPropertyChanged(nameof(TinyPacks));
            OnPropertyChanged(nameof(HasTinyPacks));
            OnPropertyChanged(nameof(HasQualityCheckStatus));
            OnPropertyChanged(nameof(IsQcApproved));
            OnPropertyChanged(nameof(IsQcPartial));
            OnPropertyChanged(nameof(IsQcRejected));
            OnPropertyChanged(nameof(IsQcDefault));
            OnPropertyChanged(nameof(TotalQuantity));
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(TotalExpense));
            OnPropertyChanged(nameof(TotalCost));
            // Re-evaluate the action enable state once the permission / stock flags update
            OnPropertyChanged(nameof(CanPostProduction));
            // ShowPostProdActions is a plain property, so bound views learn about a change only
            // from this notification.
            OnPropertyChanged(nameof(ShowPostProdActions));
        }
    
}
}
