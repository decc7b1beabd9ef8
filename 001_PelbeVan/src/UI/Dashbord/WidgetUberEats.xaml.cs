/*
 * Creates the widget's view model when the control loads and disposes of it when it unloads, so
 * each load after an unload gets a new one.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM.Dashboard;

namespace PelbeVan.UI.Dashbord
{
    public partial class WidgetUberEats : UserControl
    {
        private UberEatsWidgetVM _vm;

        public WidgetUberEats()
        {
            DataContext = null;
            InitializeComponent();

            Loaded += (_, _) =>
            {
                // A repeated Loaded without an Unloaded in between keeps the existing view model.
                if (_vm != null) return;
                _vm = new UberEatsWidgetVM();
                DataContext = _vm;
            };

            Unloaded += (_, _) =>
            {
                _vm?.Dispose();
                // Clearing the field lets the next Loaded build a new view model.
                _vm = null;
            };
        }
    }
}
