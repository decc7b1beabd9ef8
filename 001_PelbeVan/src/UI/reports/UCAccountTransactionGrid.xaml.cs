/*
 * Account transaction grid view; the code-behind only builds its XAML-defined content when
 * constructed.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCAccountTransactionGrid.xaml
    /// </summary>
    public partial class UCAccountTransactionGrid : UserControl
    {
        public UCAccountTransactionGrid()
        {
            InitializeComponent();
        }
    }
}
