/*
 * Code-behind for a WPF user control whose constructor just builds its XAML-defined elements.
 */
using System.Windows.Controls;
using Notification.Wpf;

namespace PelbeVan.UI.Items
{
    public partial class ItemWithStock : UserControl
    {
        public ItemWithStock()
        {
            InitializeComponent();
        }
    }
}
