/*
 * Code-behind for an order notification user control: the constructor only loads the control's
 * XAML layout through InitializeComponent, and no other logic or state is kept here.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Constants;
using static ZendeRix.Models.SalesModel.InvoiceData;
using static ZendeRix.Models.SalesModel.InvoiceMainDatas;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for GalnorioOrderNotification.xaml
    /// </summary>
    public partial class GalnorioOrderNotification : UserControl
    {
        public GalnorioOrderNotification()
        {
            InitializeComponent();
        }
    }
}
