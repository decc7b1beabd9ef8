/*
 * Code-behind for a WPF user control; the constructor does nothing beyond building the element
 * tree declared in the matching XAML.
 */
using PelbeVan.UI.Items;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.MainWindow
{
    public partial class UIBookingLoadItems : UserControl
    {
        // Constructor inicializa el componente XAML
        public UIBookingLoadItems()
        {
            InitializeComponent();
        }
    }
}
