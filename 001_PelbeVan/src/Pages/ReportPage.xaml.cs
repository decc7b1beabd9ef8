/*
 * Binds the page to the view model from PelbeVanMainHelper.GetOrCreatePageVM and resets
 * DataContext to it whenever another value is assigned.
 */
using System.Windows.Controls;
using PelbeVan.cs;

namespace PelbeVan.Pages
{
    public partial class ReportPage : Page
    {
        public ReportPage()
        {
            var vm = PelbeVanMainHelper.GetOrCreatePageVM(typeof(ReportPage));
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
