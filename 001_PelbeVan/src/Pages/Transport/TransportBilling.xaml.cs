using System.Windows.Controls;

namespace PelbeVan.Pages.Transport;

public partial class TransportBilling : Page
{
    /// <summary>The billing screen over TransportBillingVM (its DataContext in the markup).</summary>
    public TransportBilling() => InitializeComponent();
}
