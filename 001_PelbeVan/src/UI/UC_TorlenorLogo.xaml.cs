using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI
{
    /// <summary>
    /// Interaction logic for UC_TorlenorLogo.xaml
    /// </summary>
    public partial class UC_TorlenorLogo : UserControl
    {
        /// <summary>
        /// Logo control. Its content comes entirely from XAML, with no code-behind logic.
        /// </summary>
        public UC_TorlenorLogo()
        {
            InitializeComponent();
        }
    }
}
