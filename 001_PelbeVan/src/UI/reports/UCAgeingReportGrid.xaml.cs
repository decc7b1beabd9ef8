/*
 * Ageing report grid view whose constructor only builds the layout declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCAgeingReportGrid.xaml
    /// </summary>
    public partial class UCAgeingReportGrid : UserControl
    {
        public UCAgeingReportGrid()
        {
            InitializeComponent();
        }
    }
}
