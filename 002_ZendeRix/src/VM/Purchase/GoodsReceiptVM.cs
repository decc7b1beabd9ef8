using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.SupplierModel;

namespace ZendeRix.VM.Purchase
{
    /// <summary>
    /// The goods receipt (GRN) entry: a receipt note opened from an order or a saved GRN, or a new
    /// standalone one where the lines are scanned in or loaded from a purchase still awaiting
    /// receipt. Saving goes through PelbeVanInventoryHelper.SaveGoodsReceipt.
    /// </summary>
    public class GoodsReceiptVM : ObservableObject
    {
        /// <summary>A null note opens a new, empty receipt.</summary>
        public GoodsReceiptVM(InvetoryList receiptNote)
        {
            Receipt = receiptNote ?? new InvetoryList { Date = DateTime.Today };
            // A note that arrives with lines (an order being received, a saved GRN) is not standalone.
            IsStandaloneEntry = Receipt.Data.Count == 0;
        }

        /// <summary>The receipt being entered; its Data are the lines.</summary>
        public InvetoryList Receipt { get; private set; }

        public ObservableCollection<InvetoryItem> Lines => Receipt.Data;

        /// <summary>Set by the page: where to go when the entry closes.</summary>
        public Action CloseFn { get; set; }

        /// <summary>True for a new receipt typed in from scratch (no order or saved note behind it).</summary>
        public bool IsStandaloneEntry { get; }

        public bool IsEdit => Receipt.Edit;

        public string Title => IsEdit ? "Goods Receipt " + Receipt.InvNo : "New Goods Receipt";

        #region supplier

        private bool _suppliersRequested;

        /// <summary>
        /// The active suppliers to pick from. The first read starts loading them when none are held
        /// yet; the list is raised again once they are in.
        /// </summary>
        public List<Supplier_model> Suppliers
        {
            get
            {
                if (!_suppliersRequested && SupplierModel._SupplierList.Supplier.Count == 0)
                {
                    _suppliersRequested = true;
                    _ = LoadSuppliersAsync();
                }
                return SupplierModel._SupplierList.ActiveSupplierList.ToList();
            }
        }

        public async Task LoadSuppliersAsync()
        {
            _suppliersRequested = true;
            await SupplierModel._SupplierList.LoadSupplier();
            OnPropertyChanged(nameof(Suppliers));
        }

        private Supplier_model _selectedSupplier;
        public Supplier_model SelectedSupplier
        {
            get => _selectedSupplier;
            set
            {
                if (!SetProperty(ref _selectedSupplier, value)) return;
                Receipt.Supplier = value?.Supplier ?? "";
                Receipt.SupplierId = value?.SupplierId ?? "";
            }
        }

        /// <summary>
        /// Loads the supplier list when it is empty and selects the receipt's supplier (by id, else by
        /// name).
        /// </summary>
        public async Task InitializeSupplierAsync()
        {
            await LoadSuppliersAsync();
            var sup = SupplierModel._SupplierList.Supplier.FirstOrDefault(s => !string.IsNullOrEmpty(Receipt.SupplierId) && s.SupplierId == Receipt.SupplierId)
                      ?? SupplierModel._SupplierList.Supplier.FirstOrDefault(s => !string.IsNullOrEmpty(Receipt.Supplier) && s.Supplier == Receipt.Supplier);
            if (sup != null)
            {
                _selectedSupplier = sup;
                OnPropertyChanged(nameof(SelectedSupplier));
            }
        }

        #endregion

        #region purchases awaiting receipt

        private List<GrnPickItem> _pendingPurchases = new();
        public List<GrnPickItem> PendingPurchases
        {
            get => _pendingPurchases;
            private set => SetProperty(ref _pendingPurchases, value);
        }

        /// <summary>The purchase bills whose lines still wait for goods receipt.</summary>
        public async Task RefreshPendingPurchasesAsync()
        {
            PendingPurchases = await PelbeVanInventoryHelper.LoadPurchasesAwaitingGrnAsync();
        }

        /// <summary>Replaces the lines with what the picked purchase still has to receive.</summary>
        public ICommand LoadFromPurchaseCmd => new RelayCommandAsync(async p =>
        {
            if (p is not GrnPickItem pick || string.IsNullOrEmpty(pick.InvNo)) return;
            var fromPurchase = await PelbeVanInventoryHelper.BuildFromPurchaseRequestAsync(pick.InvNo);
            if (fromPurchase == null)
            {
                MessageBox2.GetService().ShowN("Nothing is left to receive on " + pick.InvNo + ".", "Goods Receipt", 2);
                return;
            }
            // The receipt keeps its own number and date; lines, supplier and the purchase link come over.
            Receipt.Data.Clear();
            foreach (var line in fromPurchase.Data)
                Receipt.Data.Add(line);
            Receipt.Supplier = fromPurchase.Supplier;
            Receipt.SupplierId = fromPurchase.SupplierId;
            Receipt._invetorymore.PurchaseRef = fromPurchase._invetorymore.PurchaseRef;
            await InitializeSupplierAsync();
            RefreshSummary();
        });

        #endregion

        #region line entry

        private string _entryCode = "";
        /// <summary>The barcode, code, UID or name typed in the entry box.</summary>
        public string EntryCode { get => _entryCode; set => SetProperty(ref _entryCode, value); }

        private double _entryQty = 1;
        public double EntryQty { get => _entryQty; set => SetProperty(ref _entryQty, value); }

        /// <summary>
        /// Adds the item typed in EntryCode (matched on barcode, then UID, then name) with EntryQty;
        /// a line of the same item already on the receipt gets the quantity added instead.
        /// </summary>
        public ICommand AddItemBtn => new RelayCommand(_ =>
        {
            string key = (EntryCode ?? "").Trim();
            if (key.Length == 0) return;
            if (EntryQty <= 0)
            {
                MessageBox2.GetService().ShowN("Enter a quantity above zero.", "Goods Receipt", 2);
                return;
            }
            var list = ItemsModel._itemList?.ItemList;
            var item = list?.FirstOrDefault(x => string.Equals(x.code, key, StringComparison.OrdinalIgnoreCase))
                       ?? list?.FirstOrDefault(x => string.Equals(x.uidx, key, StringComparison.OrdinalIgnoreCase))
                       ?? list?.FirstOrDefault(x => string.Equals(x.Name, key, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                MessageBox2.GetService().ShowN("No item found for '" + key + "'.", "Goods Receipt", 2);
                return;
            }

            var existing = Receipt.Data.FirstOrDefault(x => x.uid == item.uidx && x.IsActiveItem);
            if (existing != null)
            {
                existing.UpdatedQty += EntryQty;
                existing.Qty = existing.UpdatedQty;
                existing.ChengeAll();
            }
            else
            {
                var dt = new InvetoryItem
                {
                    SearchItems = false,
                    IsActiveItem = true,
                    SlNo = Receipt.Data.Count + 1,
                };
                dt.Itemuid = dt.uid = item.uidx;
                dt.NewItemname = dt.Itemname = item.Name;
                dt.Tax = item.VAT;
                dt.BuyingPriceDummy = item.BuyingPrice;
                dt.ItemSellingPrice = item.SellingPrice;
                dt.ItemSellingPriceWithTax = ZendeRixHelper.TaxCalc(item.SellingPrice, item.VAT, true);
                dt.MRP = item.MRP;
                dt.Supplier = string.IsNullOrEmpty(Receipt.Supplier) ? item.Supplier : Receipt.Supplier;
                dt.SupplierId = Receipt.SupplierId;
                dt.barcodeD = item.code ?? "";
                dt.Quantityin = item.Quantityin ?? "";
                dt.Qty = dt.UpdatedQty = EntryQty;
                dt.SearchItems = true;
                dt.ChengeAll();
                Receipt.Data.Add(dt);
            }
            EntryCode = "";
            EntryQty = 1;
            RefreshSummary();
        });

        public ICommand RemoveLineBtn => new RelayCommand(p =>
        {
            if (p is not InvetoryItem line) return;
            Receipt.Data.Remove(line);
            RefreshSummary();
        });

        #endregion

        #region summary and save

        public int ActiveLines => Receipt.Data.Count(x => x.IsActiveItem);
        public double TotalQty => Math.Round(Receipt.Data.Where(x => x.IsActiveItem).Sum(x => x.UpdatedQty), 3);

        /// <summary>Re-reads the totals after a line is added, removed, ticked or changed.</summary>
        public void RefreshSummary()
        {
            OnPropertyChanged(nameof(ActiveLines));
            OnPropertyChanged(nameof(TotalQty));
        }

        public ICommand SaveBtn => new RelayCommandAsync(async _ => await SaveAsync(false));
        public ICommand SavePrintBtn => new RelayCommandAsync(async _ => await SaveAsync(true));
        public ICommand CloseBtn => new RelayCommand(_ => CloseFn?.Invoke());

        /// <summary>Saves the receipt (and books its stock); the entry closes when the save succeeds.</summary>
        public async Task<bool> SaveAsync(bool print)
        {
            if (!await PelbeVanInventoryHelper.SaveGoodsReceipt(Receipt, print)) return false;
            MessageBox2.GetService().ShowS("Goods receipt " + Receipt.InvNo + " saved.", "Goods Receipt");
            CloseFn?.Invoke();
            return true;
        }

        #endregion
    }
}
