using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI
{
    /// <summary>
    /// Interaction logic for UCBulkWAStatus.xaml
    /// </summary>
    public partial class UCBulkWAStatus : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; it holds no logic of its own.
        /// </summary>
        public UCBulkWAStatus()
        {
            InitializeComponent();
        }

    }
}
