/*
 * Binds the page to the view model from PelbeVanMainHelper.GetOrCreatePageVM and puts it back
 * whenever anything else replaces DataContext.
 */
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix;

namespace PelbeVan.Pages
{
    public partial class MorePage : Page
    {
        public MorePage()
        {
            var vm = PelbeVanMainHelper.GetOrCreatePageVM(typeof(MorePage));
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
