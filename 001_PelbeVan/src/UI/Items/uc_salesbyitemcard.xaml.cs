/*
 * Card control whose code only loads its XAML layout, with no handlers or state of its own.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;

namespace PelbeVan.UI.Items
{
    public partial class UC_SalesByItemCard : UserControl
    {
        public UC_SalesByItemCard()
        {
            InitializeComponent();
        }
    }
}
