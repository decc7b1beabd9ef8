/*
 * On load, puts a balance-sheet export control, bound to this page's view model, into
 * MainStatic.mainVM.RightHeaderContent; on unload, removes it and releases the balance sheet's
 * detail data.
 */
using ZendeRix.VM.Finance;
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;

namespace PelbeVan.Pages.Finance
{
    /// <summary>
    /// Interaction logic for BalenceSheet.xaml
    /// </summary>
    public partial class vmBalenceSheet
    {
        /// <summary>
        /// Kept so unload clears the header only if it still holds this control.
        /// </summary>
        private UC_ReportExport _headerExport;

        public vmBalenceSheet()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            var export = new UC_ReportExport
            {
                ReportType = ZendeRix.Constants.PelbeVanReports.BalanceSheet,
                DataContext = DataContext
            };
            // Data is the view model object as it stands at load, fixed as the binding Source.
            export.SetBinding(UC_ReportExport.DataProperty,
                new System.Windows.Data.Binding(".") { Source = DataContext });
            MainStatic.mainVM.RightHeaderContent = export;
            _headerExport = export;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // If another page has already replaced the header, its content is left in place.
            if (ReferenceEquals(MainStatic.mainVM.RightHeaderContent, _headerExport))
                MainStatic.mainVM.RightHeaderContent = null;
            // Detail data is released on every unload, after this page's header is cleared.
            if (DataContext is BalanceSheetVM vm)
                vm.BS.ReleaseDetailData();
        }
    }
}
