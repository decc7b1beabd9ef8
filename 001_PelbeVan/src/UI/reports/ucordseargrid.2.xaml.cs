using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCOrdSearGrid.xaml
    /// </summary>
    public partial class UCOrdSearGrid : UserControl
    {
        /// <summary>
        /// Builds the controls declared in UCOrdSearGrid.xaml; keep this call first.
        /// </summary>
        public UCOrdSearGrid()
        {
            InitializeComponent();
        }
    }
}
