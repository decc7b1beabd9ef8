/*
 * Single-RFID display control whose code only loads its XAML layout, with no behaviour of its own.
 */
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.Windows.Controls;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UIRfidSingle.xaml
    /// </summary>
    public partial class UIRfidSingle : UserControl
    {
       
        public UIRfidSingle()
        {
            InitializeComponent();
        }
    }
}
