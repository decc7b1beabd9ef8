/*
 * Account balance grid view; the constructor only loads the layout defined in its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCAccountBalanceGrid.xaml
    /// </summary>
    public partial class UCAccountBalanceGrid : UserControl
    {
        public UCAccountBalanceGrid()
        {
            InitializeComponent();
        }
    }
}
