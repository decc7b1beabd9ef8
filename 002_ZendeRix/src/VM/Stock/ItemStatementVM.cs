/*
 * Backs an item statement screen, adding a stock-flow panel that breaks the item's stock-in or
 * stock-out into per-source cards, and a variant filter list. Construction records the item id,
 * starts initialize() without waiting for it, and watches SummaryIn: each change bumps a version
 * counter and drops the cached movements, so the next refresh reloads them. ToggleStockFlow opens,
 * switches or closes the panel. RefreshStockFlow loads movements through PelbeVanItemHelper only
 * when none are cached, then BuildStockFlowCards groups them by source label. LoadVariantOptions
 * fills the variant list from up to three fallback sources, always led by an "All" entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MySql.Data.MySqlClient;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Properties.language;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Properties;
using System.Collections.ObjectModel;
namespace ZendeRix.VM.Stock
{
    public class ItemStatementVM:ItemStatementModel
    {
        public ObservableCollection<StockFlowCard> StockFlowCards { get; } = new();
        private double _stockFlowTotal;
        private bool _isStockFlowLoading;
        private string _stockFlowPanel = "";
        /// <summary>
        /// Cached movement rows shared by both panels; null means not loaded or invalidated, and a
        /// failed load also leaves it null.
        /// </summary>
        private List<(DateTime Date, string SourceType, string SourceTable, double Qty, double OpeningStock)> _movements;
        /// <summary>
        /// Rises on every SummaryIn change so a load that was in flight can tell its result is out
        /// of date.
        /// </summary>
        private int _stockFlowVersion;
        public ItemStatementVM(string id = "")
        {
            NewItemMoldel.UID = id;
            // A SummaryIn change marks the cached movements as stale and reloads them at once only
            // while a panel is visible; a closed panel reloads when next opened.
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(SummaryIn))
                {
                    _stockFlowVersion++;
                    _movements = null;
                    if (IsStockFlowOpen)
                        _ = RefreshStockFlow();
                }
            };
            // Declared async void, so the constructor returns before item data, location and the
            // statement search finish.
            initialize();
            
        }
        /// <summary>
        /// Panel state is one string: "" when closed, otherwise the panel name passed to the toggle
        /// command.
        /// </summary>
        public bool IsStockInFlowOpen => _stockFlowPanel == "In";
        public bool IsStockOutFlowOpen => _stockFlowPanel == "Out";
        public bool IsStockFlowOpen => _stockFlowPanel.Length > 0;
        /// <summary>
        /// SearchStatement.DateTo is only shown in the title; BuildStockFlowCards filters on
        /// DateFrom alone.
        /// </summary>
        public string StockFlowTitle => (IsStockInFlowOpen ? "Stock-in" : "Stock-out") + $" by source up to {SearchStatement.DateTo:dd MMM yyyy}";
        public double StockFlowTotal
        {
            get => _stockFlowTotal;
            private set { _stockFlowTotal = value; OnPropertyChanged(nameof(StockFlowTotal)); }
        }
        public bool IsStockFlowLoading
        {
            get => _isStockFlowLoading;
            private set
            {
                if (_isStockFlowLoading == value) return;
                _isStockFlowLoading = value;
                OnPropertyChanged(nameof(IsStockFlowLoading));
            }
        }

        public bool HasStockFlowCards => StockFlowCards.Count > 0;

        public ICommand ToggleStockFlowCommand => new RelayCommand(p => _ = ToggleStockFlow(p?.ToString() ?? ""), null);

        private async Task ToggleStockFlow(string panel)
        {
            // Toggling the open panel closes it; any other name switches straight to that panel,
            // e.g. "In" then "Out" shows the Out panel.
            _stockFlowPanel = _stockFlowPanel == panel ? "" : panel;
            // Old cards are cleared before the flags are raised, so the view never pairs the new
            // panel with the other panel's cards.
            StockFlowCards.Clear();
            OnPropertyChanged(nameof(HasStockFlowCards));
            OnPropertyChanged(nameof(IsStockInFlowOpen));
            OnPropertyChanged(nameof(IsStockOutFlowOpen));
            OnPropertyChanged(nameof(IsStockFlowOpen));
            OnPropertyChanged(nameof(StockFlowTitle));
            if (IsStockFlowOpen)
                await RefreshStockFlow();
        }

        private async Task RefreshStockFlow()
        {
            if (_movements is null)
            {
                // A second call during a load returns without building; the running call builds
                // the cards for the panel open when its load ends.
                if (IsStockFlowLoading) return;
                IsStockFlowLoading = true;
                try
                {
                    int version;
                    // If SummaryIn changes while the await is pending, the version differs
                    // afterwards and the load repeats, so the cache always matches the newest
                    // counter value.
                    do
                    {
                        version = _stockFlowVersion;
                        _movements = await PelbeVanItemHelper.LoadItemStatementMovements(this);
                    } while (version != _stockFlowVersion);
                }
                catch (Exception ex)
                {
                    // On failure the error is shown and the cache stays empty; BuildStockFlowCards
                    // then posts a zero total and no cards.
                    _movements = null;
                    MessageBox2.GetService().ShowE(ex.Message, "Item Statement");
                }
                finally
                {
                    IsStockFlowLoading = false;
                }
            }
            // Runs even when cached movements were reused, so switching between In and Out needs
            // no new query.
            BuildStockFlowCards();
        }

        private void BuildStockFlowCards()
        {
            StockFlowCards.Clear();
            OnPropertyChanged(nameof(StockFlowTitle));
            if (!IsStockFlowOpen || _movements is null)
            {
                StockFlowTotal = 0;
                OnPropertyChanged(nameof(HasStockFlowCards));
                return;
            }
            bool isIn = IsStockInFlowOpen;
            DateTime from = SearchStatement.DateFrom.Date;
            // Both panels read the same rows: In takes each row's Qty, Out takes its OpeningStock
            // value. Rows and groups whose quantity is within 0.0001 of zero are dropped, and
            // groups are ordered by size ignoring sign. Each group's total splits into Opening
            // (dated before DateFrom) and Period (on or after DateFrom, compared by date only).
            var groups = _movements
                .Select(m => (m.Date, Label: SourceLabel(m.SourceType, m.SourceTable, isIn), Qty: isIn ? m.Qty : m.OpeningStock))
                .Where(m => Math.Abs(m.Qty) > 0.0001)
                .GroupBy(m => m.Label)
                .Select(g => (Label: g.Key,
                              Total: g.Sum(x => x.Qty),
                              Opening: g.Where(x => x.Date.Date < from).Sum(x => x.Qty),
                              Period: g.Where(x => x.Date.Date >= from).Sum(x => x.Qty)))
                .Where(g => Math.Abs(g.Total) > 0.0001)
                .OrderByDescending(g => Math.Abs(g.Total))
                .ToList();
            // Shares are relative to this signed sum: groups of 30 and 10 give a grand total of 40
            // and shares "75%" and "25%"; a near-zero grand total leaves Share empty.
            double grand = groups.Sum(g => g.Total);
            foreach (var g in groups)
            {
                StockFlowCards.Add(new StockFlowCard
                {
                    Label = g.Label,
                    Qty = g.Total,
                    Share = Math.Abs(grand) > 0.0001 ? $"{g.Total / grand * 100.0:0.#}%" : "",
                    Detail = $"Opening {g.Opening:0.###} · Period {g.Period:0.###}",
                    IsIn = isIn
                });
            }
            StockFlowTotal = grand;
            OnPropertyChanged(nameof(HasStockFlowCards));
        }

        /// <summary>
        /// Maps a movement's source table, matched case-insensitively, and its type text to a card
        /// label. Adjustments, transfers and production get a direction-specific wording; unknown
        /// tables fall back to the type text, or "Other" when it is blank.
        /// </summary>
        private static string SourceLabel(string type, string table, bool isIn)
        {
            type ??= "";
            switch ((table ?? "").ToLowerInvariant())
            {
                case "inventory":
                    if (type.StartsWith("Purchase Return", StringComparison.OrdinalIgnoreCase)) return "Purchase Return";
                    if (type.Equals("Damage", StringComparison.OrdinalIgnoreCase)) return "Damage";
                    if (type.Equals("Stock Adjustment", StringComparison.OrdinalIgnoreCase)) return isIn ? "Stock Adjustment (Excess)" : "Stock Adjustment (Short)";
                    // Checked after the return, damage and adjustment tests, so any other
                    // inventory type containing "Opening" is grouped as opening stock and the rest
                    // as purchases.
                    if (type.Contains("Opening", StringComparison.OrdinalIgnoreCase)) return "Opening Stock";
                    return "Purchase";
                case "goodsreceipt":
                    return "Goods Receipt";
                case "stocktransfer":
                    return isIn ? "Stock Transfer In" : "Stock Transfer Out";
                case "preproduction":
                    return isIn ? "Production" : "Production (Raw Material)";
                case "sales_items":
                    if (type.StartsWith("Return from", StringComparison.OrdinalIgnoreCase)) return "Sales Return";
                    if (type.StartsWith("Production on sales", StringComparison.OrdinalIgnoreCase)) return "Production on Sales";
                    if (type.StartsWith("Materials used on sales", StringComparison.OrdinalIgnoreCase)) return "Materials used on Sales";
                    return "Sales";
                default:
                    return string.IsNullOrWhiteSpace(type) ? "Other" : type;
            }
        }

        /// <summary>
        /// Order matters: the item must be loaded before its variants, and location and search run
        /// only after it.
        /// </summary>
        public async void initialize()
        {
            await itemdata();
           await  LoadActiveLocation();
            await  SearchItemStatement();
            
        }

        public ICommand ItemstatDoubleBtn => new RelayCommand<StatementSingleItem>(ItemstatDoubleClick);

        private async void ItemstatDoubleClick(StatementSingleItem obj)
        {
            if (obj is not null)
                await PelbeVanItemHelper.ShowItemStatementBill(obj);
        }

        private async Task itemdata()
        {
            await PelbeVanItemHelper.LoadItems();
            // Matches on uidx, which the constructor did not set, so a miss keeps the original
            // model and still goes on to load variants.
            var item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == NewItemMoldel.uidx);
            
            if(item is not null)
            {
                NewItemMoldel = item.ShallowCopy(true);
            }
            await LoadVariantOptions();
        }

        private async Task LoadVariantOptions()
        {
            // Items without variants keep their variant list untouched.
            if (NewItemMoldel.moredetails?.Variant?.HasVariant != true)
                return;
            var variants = NewItemMoldel.moredetails.itemVariant ??= new ItemVariant();
            variants.Variants.Clear();
            var collected = new List<PurchaseVariants>();

            // Rows saved for the item itself come first, then newer rows, so the first copy of a
            // duplicate variant found is the one kept.
            string q = "SELECT `moredetails` FROM `itemvariant` WHERE `refno` = '" + PelbeVanDb.MEs(NewItemMoldel.uidx) + "' ORDER BY (`mode` = 'items') DESC, `id` DESC;";
            await foreach (string json in PelbeVanDb.MySQLStreamAsync<string>(q, r => r.IsDBNull(r.GetOrdinal("moredetails")) ? "{}" : r.GetString("moredetails")))
            {
                var payload = ZendeRixHelper.TryDeserialize<ItemVariant>(json);
                if (payload is null) continue;
                foreach (var v in payload.Variants)
                {
                    if (string.IsNullOrWhiteSpace(v.Name) && string.IsNullOrWhiteSpace(v.Code)) continue;
                    // Database variants count as duplicates when both idx and Code match, ignoring
                    // case; the two fallbacks below compare names instead.
                    if (collected.Any(x => x.idx == v.idx && string.Equals(x.Code, v.Code, StringComparison.OrdinalIgnoreCase))) continue;
                    var copy = v.ShallowCopy();
                    if (copy.idx == 0)
                        copy.idx = Math.Abs((copy.Type + (copy.Code ?? copy.Name)).GetHashCode());
                    copy.Name = FormatStatementVariantLabel(copy);
                    collected.Add(copy);
                }
            }

            // Second source: the item's own VariantList, used only when the variant table yielded
            // nothing usable.
            if (!collected.Any())
            {
                if (NewItemMoldel.moredetails?.VariantList is List<ItemMoreVariant> variantList)
                {
                    foreach (ItemMoreVariant v in variantList)
                    {
                        if (string.IsNullOrWhiteSpace(v.VName)) continue;
                        if (collected.Any(x => string.Equals(x.Name, v.VName, StringComparison.OrdinalIgnoreCase))) continue;
                        var row = new PurchaseVariants
                        {
                            idx = v.VIdx != 0 ? v.VIdx : Math.Abs((v.VType + (v.VCode ?? v.VName)).GetHashCode()),
                            Name = v.VName,
                            Type = v.VType,
                            Code = v.VCode,
                            SingleCode = v.SingleCode,
                            MultiCode = v.MultiCode
                        };
                        row.Name = FormatStatementVariantLabel(row);
                        collected.Add(row);
                    }
                }
            }

            // Third source: the shared preference list for the item's variant type, loaded from
            // preferences on first use; it is skipped when the item has no type.
            if (!collected.Any())
            {
                var prefs = PelbevanPref._itemsVariants ??= new();
                if (!prefs.TypeList.Any())
                    await prefs.LoadFromPref();
                prefs = PelbevanPref._itemsVariants;
                var vtype = NewItemMoldel.moredetails?.Variant?.VType ?? "";
                var pref = string.IsNullOrEmpty(vtype) ? null : prefs?.TypeList.FirstOrDefault(x => x.Type == vtype);
                if (pref?.ValueList is not null)
                {
                    foreach (var v in pref.ValueList)
                    {
                        if (string.IsNullOrWhiteSpace(v.Name)) continue;
                        if (collected.Any(x => string.Equals(x.Name, v.Name, StringComparison.OrdinalIgnoreCase))) continue;
                        collected.Add(new PurchaseVariants
                        {
                            idx = v.idx != 0 ? v.idx : Math.Abs((pref.Type + v.Name).GetHashCode()),
                            Name = v.Name,
                            Type = pref.Type,
                            SingleCode = v.HasCode && !v.Unique,
                            MultiCode = v.HasCode && v.Unique
                        });
                    }
                }
            }

            // The "All" entry with idx 0 always heads the list and is selected as the statement's
            // variant filter after every reload.
            var all = new PurchaseVariants { idx = 0, Name = lang.All };
            variants.Variants.Add(all);
            {
                foreach (var v in collected)
                {
                    if (!variants.Variants.Any(x => x.idx == v.idx && string.Equals(x.Code, v.Code, StringComparison.OrdinalIgnoreCase)))
                        variants.Variants.Add(v);
                }
                SearchStatement.ItemVariant = all;
            }
        }

        /// <summary>
        /// Builds the display name: with a code it is "Type : Code", or "Name : Code" when Type is
        /// blank, e.g. Size and XL give "Size : XL"; without a code it falls back to the name, then
        /// the type, then an empty string.
        /// </summary>
        private static string FormatStatementVariantLabel(PurchaseVariants v)
        {
            if (!string.IsNullOrWhiteSpace(v.Code))
            {
                string prefix = !string.IsNullOrWhiteSpace(v.Type) ? v.Type.Trim() : (!string.IsNullOrWhiteSpace(v.Name) ? v.Name.Trim() : string.Empty);
                if (!string.IsNullOrEmpty(prefix))
                    return prefix + " : " + v.Code.Trim();
                return v.Code.Trim();
            }
            if (!string.IsNullOrWhiteSpace(v.Name))
                return v.Name.Trim();
            return v.Type?.Trim() ?? string.Empty;
        }
    }
}
