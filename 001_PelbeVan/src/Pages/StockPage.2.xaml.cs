/*
 * Stock page code-behind that binds the page to the VM from GetOrCreatePageVM and reverts any
 * later DataContext change back to it.
 */
using PelbeVan.cs;
using PelbeVan.ViewModel;
using Wpf.Ui.Controls;

namespace PelbeVan.Pages 
{
    public partial class StockPage
    {
        public StockPage()
        {
            object vm = PelbeVanMainHelper.GetOrCreatePageVM(typeof(StockPage));
            DataContext = vm;
            InitializeComponent();
            DataContextChanged += (s, e) =>
            {
                if (DataContext != vm) DataContext = vm;
            };

        }
    }
}
