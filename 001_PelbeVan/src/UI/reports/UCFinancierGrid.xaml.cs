/*
 * WPF user control that loads its XAML and carries one public InvMoreDetails object.
 */
#nullable disable

using ZendeRix.Models.SalesModel;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCFinancierGrid.xaml
    /// </summary>
    public partial class UCFinancierGrid : UserControl
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this object already exists when
        /// InitializeComponent runs.
        /// </summary>
        public InvMoreDetails _moredetails = new InvMoreDetails();
        public UCFinancierGrid()
        {
            this.InitializeComponent();
        }
    }
}
