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
            // The button starts without the RightIconButton style, so this first call opens the
            // side panel at 400 wide.
            ShowHideGrid();
            this.Loaded += LeadsReport_Loaded;
        }

        private void LeadsReport_Loaded(object sender, RoutedEventArgs e)
        {
            _ = (DataContext as LeadsReportVM);
        }

        private void ShowHideGrid()
        {
            // Compares by reference. This holds because FindResource returns the same shared style
            // instance each time.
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
    }
}
