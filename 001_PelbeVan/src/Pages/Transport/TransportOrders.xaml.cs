/*
 * Transport orders page code-behind that only loads the content declared in its XAML markup.
 */
using PelbeVan.Dialogs;
using ZendeRix.Models;
using ZendeRix.VM.Transport;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Transport
{
    public partial class TransportOrders : Page
    {
        public TransportOrders()
        {
            InitializeComponent();
        }
    }
}
