/*
 * Code-behind for the transport settlement page; it only builds its XAML content.
 */
using System.Windows.Controls;

namespace PelbeVan.Pages.Transport;

public partial class TransportSettlement : Page
{
    public TransportSettlement() => InitializeComponent();
}
