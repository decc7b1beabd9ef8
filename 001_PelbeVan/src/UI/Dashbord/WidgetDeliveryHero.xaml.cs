/*
 * Creates the widget's view model on Loaded from the Platform name, which must be set by then, and
 * disposes it on Unloaded, so a later Loaded builds a fresh one.
 */
using ZendeRix.Helper;
using ZendeRix.VM.Dashboard;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord;

public partial class WidgetDeliveryHero : UserControl {
    public string Platform { get; set; } = "";

    private DeliveryHeroWidgetVM? _vm;

    public WidgetDeliveryHero() {
        DataContext = null;
        InitializeComponent();
        Loaded += (_, _) => {
            if (_vm != null) return;
            var platform = DeliveryHeroPlatform.ByName(Platform);
            // A name with no match leaves DataContext null and the widget unbound.
            if (platform == null) return;
            _vm = new DeliveryHeroWidgetVM(platform);
            DataContext = _vm;
        };
        Unloaded += (_, _) => {
            _vm?.Dispose();
            _vm = null;
        };
    }
}
