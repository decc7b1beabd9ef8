/*
 * Account group statement grid whose code-behind only builds the XAML-defined layout in its
 * constructor.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCAccGroupStatementGrid.xaml
    /// </summary>
    public partial class UCAccGroupStatementGrid : UserControl
    {
        public UCAccGroupStatementGrid()
        {
            InitializeComponent();
        }
    }
}
