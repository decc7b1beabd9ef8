#nullable disable

using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCOrdSearGrid.xaml
    /// </summary>
    public partial class UCOrdSearGrid : UserControl
    {
        /// <summary>
        /// Builds the named elements declared in the XAML; they are null until this runs.
        /// </summary>
        public UCOrdSearGrid()
        {
            this.InitializeComponent();
        }
    }
}
