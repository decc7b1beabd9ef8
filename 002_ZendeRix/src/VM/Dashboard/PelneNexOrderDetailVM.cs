/*
 * Backs the detail dialog for one Jalrarix order. It builds a row per order item, then looks up
 * whether an invoice already exists for the order. If the order is not billed and some rows are
 * unlinked, it resolves those items against the website and fills a product/variant map. Rows call
 * LinkAsync or CreateAsync, which share the IsLinking guard, refresh every row and re-raise
 * HasUnlinked. The save commands pass the order to the orders view model and then invoke
 * CloseDialog, which the host sets.
 */
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Dashboard
{
    public partial class PelneNexOrderDetailVM : ObservableObject
    {
        private readonly PelneNexOrdersVM _ordersVm;

        [ObservableProperty]
        private bool _isLinking;

        /// <summary>
        /// Setting the invoice re-raises IsBilled, IsNotBilled and HasUnlinked so bound controls
        /// update together.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsBilled), nameof(IsNotBilled), nameof(HasUnlinked))]
        private string _billedInvoice = "";

        public ObservableCollection<JalrarixOrderLineRow> Lines { get; } = new ObservableCollection<JalrarixOrderLineRow>();

        [ObservableProperty]
        private string _linkStatus = "";

        /// <summary>
        /// Results of the latest website lookup, keyed by order item. Each lookup replaces the
        /// whole map, and it stays empty until one succeeds. CreateAsync reads it for the product
        /// and variant.
        /// </summary>
        private Dictionary<JalrarixOrderItem, (JalrarixProduct, JalrarixVariant)> _website = new Dictionary<JalrarixOrderItem, (JalrarixProduct, JalrarixVariant)>();

        public PelneNexOrderDetailVM(JalrarixOrder order, PelneNexOrdersVM ordersVm)
        {
            Order = order;
            _ordersVm = ordersVm;
            foreach (JalrarixOrderItem item in order.Items)
            {
                Lines.Add(new JalrarixOrderLineRow(item, this));
            }
            // Not awaited, so the dialog opens while the invoice lookup and any website lookup
            // finish in the background.
            LoadBilledInvoiceAsync();
        }

        public JalrarixOrder Order { get; }

        public bool IsBilled => !string.IsNullOrWhiteSpace(BilledInvoice);

        public bool IsNotBilled => !IsBilled;

        private async Task LoadBilledInvoiceAsync()
        {
            try
            {
                // Any failure is swallowed and leaves BilledInvoice empty, so the order is then
                // treated as not billed.
                BilledInvoice = await PelneNexOrdersVM.FindInvoiceForOrderAsync(Order.OrderId);
            }
            catch (Exception)
            {
            }
            // The website is only queried when the order has no invoice and at least one row is
            // still unlinked.
            if (IsNotBilled && Lines.Any(l => !l.IsLinked))
            {
                await LookUpOnWebsiteAsync();
            }
        }

        /// <summary>
        /// The getter builds a new command on every read, and the command does nothing unless an
        /// invoice number is present.
        /// </summary>
        public ICommand PreviewCommand => new RelayCommand(_ =>
        {
            if (!IsBilled)
            {
                return;
            }
            try
            {
                PelbeVanHelper2.GetService().OpenInvPreview(BilledInvoice, "", "sales_items", true, true, true, false, false, false, null);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE("Could not open the invoice: " + ex.Message, "Jalrarix Galleria", 2);
            }
        }, null);

        public bool HasUnlinked => IsNotBilled && Lines.Any(l => !l.IsLinked);

        private async Task LookUpOnWebsiteAsync()
        {
            // When configuration reports an error this returns silently, so LinkStatus, the map
            // and HasUnlinked are left untouched.
            if (PelneNexHelper.ConfigError() != null)
            {
                return;
            }
            try
            {
                LinkStatus = "Looking the unlinked items up on Jalrarix Galleria…";
                // Only the unlinked items are sent, so the new map holds matches for those items
                // alone.
                var unlinked = Lines.Where(l => !l.IsLinked).Select(l => l.Line).ToList();
                _website = await PelneNexSync.ResolveFromWebsiteAsync(unlinked);
                foreach (JalrarixOrderLineRow row in Lines)
                {
                    // Every row is refreshed because the replaced map can change any row's link
                    // state.
                    row.Refresh();
                }
                LinkStatus = Lines.Any(l => !l.IsLinked)
                    ? "Link each unlinked item to a PelbeVan item, or create one from the website product."
                    : "";
            }
            catch (Exception ex)
            {
                LinkStatus = "Could not reach Jalrarix Galleria: " + ex.Message;
            }
            // Raised after both success and failure, since the rows may have changed either way.
            OnPropertyChanged(nameof(HasUnlinked));
        }

        internal async Task LinkAsync(JalrarixOrderLineRow row, ItemsMain item)
        {
            // Overlapping calls from LinkAsync or CreateAsync are dropped rather than queued.
            if (IsLinking)
            {
                return;
            }
            try
            {
                IsLinking = true;
                // A line with no product id gets a website lookup before linking.
                if (string.IsNullOrWhiteSpace(row.Line.ProductId))
                {
                    await LookUpOnWebsiteAsync();
                }
                var (ok, message) = await PelneNexSync.LinkOrderLineAsync(item, row.Line);
                if (!ok)
                {
                    MessageBox2.GetService().ShowE(message, "Jalrarix Galleria", 2);
                    return;
                }
                // A success can still carry a message, which is shown as a notice instead of an
                // error.
                if (message.Length > 0)
                {
                    MessageBox2.GetService().ShowN(message, "Jalrarix Galleria", 2);
                }
                foreach (JalrarixOrderLineRow line in Lines)
                {
                    line.Refresh();
                }
                OnPropertyChanged(nameof(HasUnlinked));
            }
            finally
            {
                // Runs on every exit, including the early returns, so the guard is always
                // released.
                IsLinking = false;
            }
        }

        internal async Task CreateAsync(JalrarixOrderLineRow row)
        {
            if (IsLinking)
            {
                return;
            }
            try
            {
                IsLinking = true;
                // Fetches only when this line has no entry yet. If it is still missing afterwards,
                // match stays a tuple of two nulls.
                if (!_website.ContainsKey(row.Line))
                {
                    await LookUpOnWebsiteAsync();
                }
                _website.TryGetValue(row.Line, out var match);
                // Checked after the lookup, so the line is refused only if the product id is still
                // blank.
                if (string.IsNullOrWhiteSpace(row.Line.ProductId))
                {
                    MessageBox2.GetService().ShowE("'" + row.Line.Name + "' was not found on Jalrarix Galleria, so a linked item cannot be made from it.", "Jalrarix Galleria", 2);
                    return;
                }
                ItemsMain created = await PelneNexSync.CreateFromWebsiteAsync(row.Line, match.Item1, match.Item2);
                if (created == null)
                {
                    MessageBox2.GetService().ShowE("Failed to create the PelbeVan item. Please try again.", "Jalrarix Galleria", 2);
                    return;
                }
                MessageBox2.GetService().ShowI("Created \"" + created.Name + "\" — check its tax and unit before billing.", "", 2);
                foreach (JalrarixOrderLineRow line in Lines)
                {
                    line.Refresh();
                }
                OnPropertyChanged(nameof(HasUnlinked));
            }
            finally
            {
                IsLinking = false;
            }
        }

        /// <summary>
        /// Assigned by whoever shows the dialog. Every close path calls it null-safely.
        /// </summary>
        public Action CloseDialog { get; set; }

        public ICommand SaveCommand => new RelayCommandAsync(async _ =>
        {
            // Differs from SaveAndPrintCommand only by passing false. The dialog closes once the
            // call completes.
            await _ordersVm.AddOrderToInvoiceAsync(Order, false);
            CloseDialog?.Invoke();
        }, null);

        public ICommand SaveAndPrintCommand => new RelayCommandAsync(async _ =>
        {
            await _ordersVm.AddOrderToInvoiceAsync(Order, true);
            CloseDialog?.Invoke();
        }, null);

        public ICommand CloseCommand => new RelayCommand(_ =>
        {
            CloseDialog?.Invoke();
        }, null);
    }
}
