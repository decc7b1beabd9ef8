/*
 * Code-behind for a WPF page of delivery orders and invoices, plus the value converters its markup
 * binds to. The page attaches to whichever DeliveryOrdersVM becomes its DataContext and listens
 * for three panel-open flags so it can show or hide a dim overlay; clicking the overlay clears all
 * three flags. On load it queues a walk up the tree to turn off the host presenter's scroll
 * viewer, then attaches and awaits the view model's data load. Enter keys and grid double-clicks
 * forward to the view model's commands.
 */
using ZendeRix;
using ZendeRix.VM.Sales;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace PelbeVan.Pages.Sales
{
    public partial class DeliveryOrders : System.Windows.Controls.Page
    {
        /// <summary>
        /// The view model currently subscribed to, kept so its handler can be removed when the
        /// DataContext changes.
        /// </summary>
        DeliveryOrdersVM? _vm;

        public DeliveryOrders()
        {
            InitializeComponent();
            // Attach runs from both events because the DataContext may arrive before or after
            // Loaded; repeat calls with the same instance do nothing.
            DataContextChanged += (_, _) => Attach();
            Loaded += async (_, _) =>
            {
                // disable the host NavigationViewContentPresenter ScrollViewer so the page
                // pins to the top instead of scrolling
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new System.Action(DisableHostScrollViewer));
                Attach();
                // Runs on every Loaded event, so the data is fetched again each time the page is
                // loaded again.
                if (_vm is not null) await _vm.LoadData();
            };
        }

        void DisableHostScrollViewer()
        {
            DependencyObject? o = this;
            // Climbs visual parents, falling back to the logical parent where no visual parent
            // exists, until it reaches the presenter or the root.
            while (o is not null && o is not Wpf.Ui.Controls.NavigationViewContentPresenter)
                o = VisualTreeHelper.GetParent(o) ?? LogicalTreeHelper.GetParent(o);
            if (o is not Wpf.Ui.Controls.NavigationViewContentPresenter p) return;
            // The property is found by reflection as a public static field; if the field is
            // absent, the presenter is left unchanged.
            var prop = typeof(Wpf.Ui.Controls.NavigationViewContentPresenter)
                .GetField("IsDynamicScrollViewerEnabledProperty",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.GetValue(null)
                as DependencyProperty;
            if (prop is not null) p.SetValue(prop, false);
        }

        void Attach()
        {
            // Returning early on the same instance keeps the handler from being subscribed twice.
            if (DataContext is not DeliveryOrdersVM vm || ReferenceEquals(vm, _vm)) return;
            if (_vm is not null) _vm.PropertyChanged -= Vm_PropertyChanged;
            _vm = vm;
            _vm.PropertyChanged += Vm_PropertyChanged;
            UpdateDim();
        }

        void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Dispatcher.Invoke moves the overlay update onto the UI thread, whichever thread
            // raised the event.
            if (e.PropertyName is "IsCreateOpen" or "IsDetailOpen" or "IsSettingsOpen")
                Dispatcher.Invoke(UpdateDim);
        }

        void UpdateDim()
        {
            // Visible while any of the three panels is open.
            dimLayer.Visibility = (_vm is not null && (_vm.IsCreateOpen || _vm.IsDetailOpen || _vm.IsSettingsOpen))
                ? Visibility.Visible : Visibility.Collapsed;
        }

        void Dim_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_vm is null) return;
            _vm.IsCreateOpen = false;
            _vm.IsDetailOpen = false;
            _vm.IsSettingsOpen = false;
        }

        void QuickInvoice_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && _vm is not null) _vm.QuickOpenBtn.Execute(null);
        }

        void Search_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && _vm is not null) _vm.SearchBtn.Execute(null);
        }

        void Invoices_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Acts only when the selected row is an InvoiceDeliveryInfo, which is passed to the
            // command as its parameter.
            if (_vm is not null && gridInvoices.SelectedItem is ZendeRix.cs.InvoiceDeliveryInfo inf) _vm.DeliverBtn.Execute(inf);
        }

        void Orders_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_vm is not null && gridOrders.SelectedItem is ZendeRix.cs.DeliveryOrder o) _vm.ViewBtn.Execute(o);
        }

    }

    // ---------- converters ----------
    public sealed class DoTabConverter : IValueConverter
    {
        /// <summary>
        /// True when the int matches the parameter text: value 2 with parameter "2" gives true.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) =>
            value is int i && i.ToString(CultureInfo.InvariantCulture) == (p?.ToString());
        /// <summary>
        /// Only a checked control writes its parameter back as an int; unchecking returns
        /// DoNothing, so the source keeps the newly chosen value.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
            value is true && int.TryParse(p?.ToString(), out var i) ? (object)i : Binding.DoNothing;
    }
    public sealed class DoTabVisConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c) =>
            value is int i && i.ToString(CultureInfo.InvariantCulture) == (p?.ToString()) ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
    }
    public sealed class DoDeliverLabelConverter : IValueConverter
    {
        /// <summary>
        /// Only the exact text "Partially Delivered" gives "Deliver rest"; null or any other status
        /// gives "Deliver".
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) =>
            (value as string) == "Partially Delivered" ? "Deliver rest" : "Deliver";
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
    }
    public sealed class DoNotDeliveredVisConverter : IValueConverter
    {
        /// <summary>
        /// Any value other than exactly "Delivered", null included, stays visible.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) =>
            (value as string) == "Delivered" ? Visibility.Collapsed : Visibility.Visible;
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
    }
    public sealed class DoPositiveVisConverter : IValueConverter
    {
        /// <summary>
        /// Non-int values and zero or negatives collapse; 3 is visible.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) =>
            (value is int i && i > 0) ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
    }
    public sealed class DoInverseBoolConverter : IValueConverter
    {
        /// <summary>
        /// Null or non-bool input counts as false, so it gives true.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) => !(value is true);
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => !(value is true);
    }
}
