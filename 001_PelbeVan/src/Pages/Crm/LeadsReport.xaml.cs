/*
 * Lead report page that, once loaded, fills the search options of its LeadsReportVM in a fixed
 * order, sets the date field to "Lead Date" when none is set, and then initializes the view model.
 * Selecting a lead loads its status history into a side panel. The arrow button collapses that
 * panel's 400-pixel column and expands it again.
 */
using PelbeVan.cs;
using PelbeVan.ViewModel;
using ZendeRix;
using ZendeRix.VM.Crm;
using System.Net.Http;
using System.Reflection.PortableExecutable;
using System.Security.Policy;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Crm
{
    /// <summary>
    /// Interaction logic for LeadsReport.xaml
    /// </summary>
    public partial class LeadsReport : Page
    {
        public LeadsReport()
        {
            InitializeComponent();
            // Called once here, so the side column starts in the state opposite to the button's
            // initial style from the XAML.
            ShowHideGrid();
            this.Loaded += LeadsReport_Loaded;
        }

        private async void LeadsReport_Loaded(object sender, RoutedEventArgs e)
        {
            // Nothing loads if the DataContext is not a LeadsReportVM.
            if (DataContext is not LeadsReportVM vm) return;
            await vm.ReportSearch.LoadStaffList();
            await vm.ReportSearch.StatusLoad();
            vm.ReportSearch.LoadShopDetails();
            if (string.IsNullOrEmpty(vm.ReportSearch.DateFormat))
                vm.ReportSearch.DateFormat = "Lead Date";
            await vm.Initialize();
        }

        // A picked lead's status history fills the side panel.
        private async void LeadReport_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is LeadsReportVM vm && LeadReport.SelectedItem is ZendeRix.Models.LeadsModel lead)
                await ZendeRix.cs.PelbevanCRMHelper2.LoadLeadStatusReport(vm, lead);
        }

        private void ShowHideGrid()
        {
            // Compares style references: the button shows the right icon while the column is open,
            // so that style means collapse to zero width and swap to the left icon.
            if (salescolbtn.Style == salescolbtn.FindResource("RightIconButton"))
            {
                col2sales.Width = new GridLength(0);
                salescolbtn.Style = (Style)this.FindResource("LeftIconButton");
            }
            else
            {
                col2sales.Width = new GridLength(400);
                salescolbtn.Style = (Style)this.FindResource("RightIconButton");
            }
        }

        private void Button_Click_11(object sender, RoutedEventArgs e)
        {
            ShowHideGrid();
        }

        private void newLeads_btn_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanMainHelper.addLeadsFn();
        }
    }
}
