using System.Windows.Controls;

namespace PelbeVan.UI
{
    /// <summary>
    /// Interaction logic for uc_apple.xaml
    /// </summary>
    public partial class UC_Apple : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; it holds no logic of its own.
        /// </summary>
        public UC_Apple()
        {
            InitializeComponent();
        }
    }
}
