using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI
{
    /// <summary>
    /// Interaction logic for UC_Apple.xaml
    /// </summary>
    public partial class UC_Apple : UserControl
    {
        /// <summary>
        /// Apple logo control. Its content comes entirely from XAML, with no code-behind logic.
        /// </summary>
        public UC_Apple()
        {
            InitializeComponent();
        }
    }
}
