/*
 * Backs a WPF user control whose constructor only loads its XAML layout via InitializeComponent.
 */
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for SearchBoxItem.xaml
    /// </summary>
    public partial class SearchBoxItem : UserControl
    {
        public SearchBoxItem()
        {
            InitializeComponent();
        }
    }
}
