/*
 * Code-behind for the transport vehicles page; it only builds its XAML content.
 */
using System.Windows.Controls;
using ZendeRix.VM.Transport;

namespace PelbeVan.Pages.Transport;

public partial class TransportVehicles : Page
{
    public TransportVehicles() => InitializeComponent();
}
