using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Dashboard
{
    /// <summary>
    /// Detail dialog for an Uber Eats Marketplace order. Shows the order, lets the
    /// operator link each unlinked line to an internal item, and drives the
    /// Accept / Reject / Cancel / Prepared state together with the bill.
    /// </summary>
    public partial class UberEatsOrderDetailVM : ObservableObject
    {
        private readonly UberEatsOrdersVM _ordersVm;
        public ObservableCollection<UeLineRow> Lines { get; } = new();

        /// <summary>Rejection reasons offered by the reject dialog.</summary>
        public System.Collections.Generic.List<string> ReasonOptions { get; } =
            UeState.Reasons.Select(r => r.Label).ToList();

        [ObservableProperty] private int _readyMinutes = 15;
        [ObservableProperty] private string _selectedReason = UeState.Reasons[0].Label;
        [ObservableProperty] private bool _isBusy;

        /// <summary>External (marketplace) invoice number if this order is already billed, else "".</summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBilled), nameof(IsNotBilled), nameof(HasUnlinked), nameof(CanBill))]
        private string _billedInvoice = "";

        public UberEatsOrderDetailVM(UeOrder order, UberEatsOrdersVM ordersVm)
        {
            Order = order;
            _ordersVm = ordersVm;
            // A setting of zero or below becomes 1 minute, so the accept call never gets a
            // non-positive ready time.
            ReadyMinutes = Math.Max(1, SettingsModel._PelbevanSet.ecom.uberEats.DefaultReadyMinutes);

            foreach (var line in order.Lines)
                Lines.Add(new UeLineRow(line, this));

            // The order holds this handler, which keeps the dialog alive and notified until Detach
            // removes it.
            Order.PropertyChanged += OnOrderChanged;
            // This runs without being awaited, so the dialog first shows the order as unbilled and
            // switches once the lookup returns.
            _ = LoadBilledInvoiceAsync();
        }

        /// <summary>Refreshes action availability whenever the order's state changes.</summary>
        private void OnOrderChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(Models.UeOrder.State) or nameof(Models.UeOrder.StatusDisplay))
            {
                OnPropertyChanged(nameof(CanBill));
                // Raising Order makes bindings through Order, such as its status text, re-read
                // their values.
                OnPropertyChanged(nameof(Order));
            }
        }

        /// <summary>Detaches the order subscription. Called when the dialog closes.</summary>
        public void Detach() => Order.PropertyChanged -= OnOrderChanged;

        public UeOrder Order { get; }

        /// <summary>True once this order already has a bill carrying the marketplace number.</summary>
        public bool IsBilled => BilledInvoice.Length > 0;
        public bool IsNotBilled => !IsBilled;

        /// <summary>True when the order is not billed yet, not cancelled and not awaiting an answer.</summary>
        public bool CanBill => IsNotBilled && !Order.IsCancelled && !Order.NeedsAnswer;

        /// <summary>True when at least one line is not linked to an internal item (only for an unbilled order).</summary>
        public bool HasUnlinked => IsNotBilled && Lines.Any(l => l.IsNotLinked);

        private async Task LoadBilledInvoiceAsync()
        {
            try
            {
                BilledInvoice = await PlatformBilling.FindInvoiceAsync("Uber Eats", Order.OrderId);
            }
            catch (Exception)
            {
                /* The order simply stays unbilled if the lookup fails. */
            }
        }

        /// <summary>Links an order line to an internal item (called from the pick dialog).</summary>
        internal async Task LinkAsync(UeLineRow row, ItemsMain item)
        {
            if (IsBusy) return;
            // This is checked before IsBusy is set, so a line without a Sku never blocks other
            // actions.
            if (row.Line.Sku.Length == 0)
            {
                MessageBox2.GetService().ShowE("This Uber Eats line has no item id, so it cannot be linked.", "Uber Eats", 2);
                return;
            }

            try
            {
                IsBusy = true;
                var linkError = await PlatformBilling.LinkSkuAsync(UberEatsCloud.CardOf, item, row.Line.Sku, row.Line.Title);
                if (linkError.Length > 0)
                {
                    MessageBox2.GetService().ShowE(linkError, "Uber Eats", 2);
                    return;
                }
                // The link is keyed by the line's Sku, so every row is refreshed, not only this
                // one, because other lines may carry the same Sku.
                foreach (var l in Lines)
                    l.Refresh();
                // HasUnlinked is computed from the rows and raises no change by itself, so it is
                // announced here after the rows refresh.
                OnPropertyChanged(nameof(HasUnlinked));
            }
            finally { IsBusy = false; }
        }

        /// <summary>Reason code of the currently selected rejection reason.</summary>
        private string ReasonCode =>
            UeState.Reasons.FirstOrDefault(r => r.Label == SelectedReason).Code ?? "OTHER";

        /// <summary>Runs an order lifecycle call with a busy guard so actions cannot overlap.</summary>
        private async Task RunAsync(Func<Task> action)
        {
            // A second call while busy is dropped, not queued, and the same flag also blocks
            // linking.
            if (IsBusy) return;
            try { IsBusy = true; await action(); }
            finally { IsBusy = false; }
        }

        // ------------------------------------------------------------------ actions

        public ICommand AcceptCommand => new RelayCommandAsync(_ => RunAsync(() => _ordersVm.AcceptAsync(Order, ReadyMinutes)));
        public ICommand DenyCommand => new RelayCommandAsync(_ => RunAsync(() => _ordersVm.DenyOrCancelAsync(Order, ReasonCode, SelectedReason)));
        public ICommand CancelOrderCommand => new RelayCommandAsync(_ => RunAsync(() => _ordersVm.DenyOrCancelAsync(Order, ReasonCode, SelectedReason)));
        public ICommand ReadyCommand => new RelayCommandAsync(_ => RunAsync(() => _ordersVm.MarkReadyAsync(Order, true)));

        public System.Action? CloseDialog { get; set; }

        public ICommand SaveCommand => new RelayCommandAsync(async _ =>
        {
            if (await _ordersVm.BillAsync(Order, false)) CloseDialog?.Invoke();
            else await LoadBilledInvoiceAsync();
        });

        public ICommand SaveAndPrintCommand => new RelayCommandAsync(async _ =>
        {
            if (await _ordersVm.BillAsync(Order, true)) CloseDialog?.Invoke();
            else await LoadBilledInvoiceAsync();
        });

        /// <summary>Opens the already-created bill in the invoice preview.</summary>
        public ICommand PreviewCommand => new RelayCommand(_ =>
        {
            // There is nothing to preview until a bill number is known.
            if (!IsBilled) return;
            try
            {
                PelbeVanHelper2.GetService().OpenInvPreview(BilledInvoice, "", "sales_items", true, true, true, false, false, false, null);
            }
            catch (Exception ex)
            {
                // The error is shown here so it does not escape the command.
                MessageBox2.GetService().ShowE("Could not open the invoice: " + ex.Message, "Uber Eats", 2);
            }
        });

        public ICommand CloseCommand => new RelayCommand(_ => CloseDialog?.Invoke());
    }
}
