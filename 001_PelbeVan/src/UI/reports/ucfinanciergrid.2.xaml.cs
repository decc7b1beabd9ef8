/*
 * Code-behind for a grid control; it loads its XAML and exposes one details object.
 */
using ZendeRix.Models.SalesModel;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCFinancierGrid.xaml
    /// </summary>
    public partial class UCFinancierGrid : UserControl
    {
        /// <summary>
        /// Each control instance gets its own details object.
        /// </summary>
        public InvMoreDetails _moredetails = new InvMoreDetails();
        public UCFinancierGrid()
        {
            InitializeComponent();
        }
    }
}
