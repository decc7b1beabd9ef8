using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Helper;
using static ZendeRix.Helper.PlatformBilling;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Dashboard
{
    /// <summary>One line of a platform order, plus whether it has been matched to an own-system item.</summary>
    public class DhOrderLineRow : ObservableObject
    {
        private readonly DeliveryHeroOrderDetailVM _owner;
        public DhOrderLineRow(DhOrderItem line, DeliveryHeroOrderDetailVM owner) { Line = line; _owner = owner; }

        public DhOrderItem Line { get; }
        public string PlatformName => _owner.Platform.Name;

        /// <summary>The own-system item this line resolves to, or null when not yet linked.</summary>
        public ItemMatch? Match => Line.IsBilled ? _owner.Platform.Sync.FindForLine(Line) : null;

        /// <summary>
        /// Match runs a fresh lookup on every read. Lines that are not billed are only ever
        /// "skipped", never linked or unlinked.
        /// </summary>
        public bool IsLinked => Match != null;
        public bool IsNotLinked => Line.IsBilled && !IsLinked;
        public bool IsSkipped => !Line.IsBilled;
        public string LinkedLabel => Match is { } m ? m.Label + "  ·  " + m.How : "";
        public string BarcodeText => Line.Barcode is { Count: > 0 } ? string.Join(", ", Line.Barcode) : "";

        /// <summary>Links this line to the own-system item passed in as the command parameter.</summary>
        public ICommand LinkCommand => new RelayCommandAsync(async p =>
        {
            // Any command parameter other than an ItemsMain is ignored.
            if (p is ItemsMain item)
                await _owner.LinkAsync(this, item);
        });

        /// <summary>
        /// Match and its dependents are computed, so a view sees a new link only after these
        /// notifications.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged(nameof(Match));
            OnPropertyChanged(nameof(IsLinked));
            OnPropertyChanged(nameof(IsNotLinked));
            OnPropertyChanged(nameof(LinkedLabel));
        }
    }

    /// <summary>
    /// ViewModel for the "new platform order" popup. The same class serves each delivery platform.
    /// </summary>
    public partial class DeliveryHeroOrderDetailVM : ObservableObject
    {
        private readonly DeliveryHeroOrdersVM _ordersVm;

        public DeliveryHeroOrderDetailVM(DhOrder order, DeliveryHeroOrdersVM ordersVm)
        {
            Order = order;
            _ordersVm = ordersVm;
            Platform = ordersVm.Platform;
            // Rows are built once from order.Items. Items added to the order later get no row.
            foreach (var l in order.Items)
                Lines.Add(new DhOrderLineRow(l, this));

            // HandOver must (re)enable when an accept/pickup elsewhere changes the status (the row is live).
            Order.PropertyChanged += (_, e) =>
            {
                // Only status or open-state changes affect these two flags. Other order changes
                // are ignored here.
                if (e.PropertyName == nameof(DhOrder.Status) || e.PropertyName == nameof(DhOrder.IsOpen))
                {
                    OnPropertyChanged(nameof(CanHandOver));
                    OnPropertyChanged(nameof(CanBill));
                }
            };

            // This is not awaited. Until the lookup finishes, BilledInvoice is "", so the popup
            // briefly shows the not-billed state.
            _ = LoadBilledInvoiceAsync();
        }

        public DhOrder Order { get; }
        public DeliveryHeroPlatform Platform { get; }
        private string Via => Platform.Name;
        public string Title => Via + " Order";
        public ObservableCollection<DhOrderLineRow> Lines { get; } = new();
        /// <summary>Invoice this order was added to, or "" if not added yet. Drives the Added/not-added state.</summary>
        [ObservableProperty][NotifyPropertyChangedFor(nameof(IsBilled), nameof(IsNotBilled), nameof(HasUnlinked), nameof(CanBill))] 
        private string _billedInvoice = "";
        /// <summary>
        /// A whitespace-only invoice number counts as not billed.
        /// </summary>
        public bool IsBilled => !string.IsNullOrWhiteSpace(BilledInvoice);
        public bool IsNotBilled => !IsBilled;
        /// <summary>Can still be added as a sales invoice (it has not already been billed).</summary>
        public bool CanBill => IsNotBilled && !DhStatus.IsCancelled(Order.Status);
        /// <summary>HandOver only while the order is still actionable (state-machine button too).</summary>
        public bool CanHandOver => Order.IsOpen;
        public string HandOverText => Order.IsVendorDelivery ? "Mark Dispatched" : "Mark Ready for pickup";
        /// <summary>Looks up whether this platform order is already on a saved invoice, so re-opening it restores the state.</summary>
        private async Task LoadBilledInvoiceAsync()
        {
            // If the lookup fails, BilledInvoice stays "" and the order shows as not billed.
            try { BilledInvoice = await _ordersVm.FindInvoiceForOrderAsync(Order.OrderId); }
            catch (Exception) { /* non-fatal */ }
        }

        /// <summary>Opens the invoice this order was added to, so it can be reviewed or printed again.</summary>
        public ICommand PreviewCommand => new RelayCommand(_ =>
        {
            // With no invoice there is nothing to open.
            if (!IsBilled) return;
            try { PelbeVanHelper2.GetService().OpenInvPreview(BilledInvoice, "", "sales_items"); }
            catch (Exception e) { MessageBox2.GetService().ShowE("Could not open the invoice: " + e.Message, Via); }
        });
        public bool HasUnlinked => IsNotBilled && Lines.Any(l => l.IsNotLinked);

        /// <summary>Links one line to a chosen own-system item, then refreshes the view.</summary>
        internal async Task LinkAsync(DhOrderLineRow row, ItemsMain item)
        {
            // IsBusy is shared with HandOver, so a link and a status change never overlap. A click
            // made while busy is dropped without a message.
            if (IsBusy) return;
            try
            {
                IsBusy = true;
                var (ok, msg) = await Platform.Sync.LinkLineAsync(item, row.Line);
                // On failure the rows are not refreshed, and finally still clears IsBusy.
                if (!ok) { MessageBox2.GetService().ShowE(msg, Via); return; }

                // Every row re-queries its match, not only the one that was just linked.
                foreach (var r in Lines) r.Refresh();
                OnPropertyChanged(nameof(HasUnlinked));
            }
            finally { IsBusy = false; }
        }

        /// <summary>Set by the view so the viewmodel can close its popup without a circular reference.</summary>
        public Action? CloseDialog { get; set; }

        /// <summary>Adds the order to a sales invoice, then closes the popup.</summary>
        public ICommand SaveCommand => new RelayCommandAsync(async _ =>
        {
            // The popup closes only on success, so a failed add leaves it open for another try.
            if (await _ordersVm.AddOrderToInvoiceAsync(Order, print: false))
                CloseDialog?.Invoke();
        });

        /// <summary>Adds the order to a sales invoice with payment, then closes the popup.</summary>
        public ICommand SaveAndPrintCommand => new RelayCommandAsync(async _ =>
        {
            if (await _ordersVm.AddOrderToInvoiceAsync(Order, print: true))
                CloseDialog?.Invoke();
        });

        /// <summary>Accept / mark-ready / dispatch on one button (the state machine). Stays open on its own.</summary>
        public ICommand HandOverCommand => new RelayCommandAsync(async _ =>
        {
            if (IsBusy) return;
            try
            {
                IsBusy = true;
                // The target status comes from the order itself, so the same button steps through
                // the states. The popup stays open and updates through the order's PropertyChanged
                // handler.
                await _ordersVm.ChangeStatusAsync(Order, Order.HandoverStatus, null, confirm: true);
            }
            finally { IsBusy = false; }
        });

        public ICommand CloseCommand => new RelayCommand(_ => CloseDialog?.Invoke());

        [ObservableProperty] private bool _isBusy = false;
    }
}
