/*
 * Binds the page to the view model from PelbeVanMainHelper.GetOrCreatePageVM and reassigns it
 * whenever DataContext is changed.
 */
using System.Windows.Controls;
using PelbeVan.cs;

namespace PelbeVan.Pages
{
    public partial class StockPage : Page
    {
        public StockPage()
        {
            var vm = PelbeVanMainHelper.GetOrCreatePageVM(typeof(StockPage));
            DataContext = vm;
            InitializeComponent();

            DataContextChanged += (s, _) =>
            {
                if (DataContext != vm)
                    DataContext = vm;
            };
        }
    }
}
