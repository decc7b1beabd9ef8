using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCInvntryGrid.xaml
    /// </summary>
    public partial class UCInvntryGrid : UserControl
    {
        /// <summary>
        /// Creates the controls declared in UCInvntryGrid.xaml; keep this call first.
        /// </summary>
        public UCInvntryGrid()
        {
            InitializeComponent();
        }
    }
}
