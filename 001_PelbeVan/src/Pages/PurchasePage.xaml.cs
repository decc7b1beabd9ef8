/*
 * Binds the page to the view model from PelbeVanMainHelper.GetOrCreatePageVM and restores it
 * whenever DataContext is changed to anything else.
 */
using System.Windows.Controls;
using PelbeVan.cs;

namespace PelbeVan.Pages
{
    public partial class PurchasePage : Page
    {
        public PurchasePage()
        {
            var vm = PelbeVanMainHelper.GetOrCreatePageVM(typeof(PurchasePage));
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
