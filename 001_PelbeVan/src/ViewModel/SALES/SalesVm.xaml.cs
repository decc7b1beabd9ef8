/*
 * Code-behind for a sales user control that only loads its XAML layout; it sets no data context
 * and handles no events.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using static ZendeRix.Models.Sales;
using ZendeRix.Models.SalesModel;
using System.Media;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.SALES
{
    /// <summary>
    /// Interaction logic for SalesVm.xaml
    /// </summary>
    public partial class SalesVm : UserControl
    {
        public SalesVm()
        {
            InitializeComponent();
        }

    }
}
