/*
 * A WPF control that shows the shared CRM lead list: loading binds it to the static lead
 * collection and fills it, while its buttons reload that collection, start adding a lead, or
 * upload leads from Excel through helper classes.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using ZendeRix;
using ZendeRix.Models;
using ZendeRix.cs;
using PelbeVan.cs;
using Notification.Wpf;
using System.Windows.Threading;
using QRCoder;
using System.Timers;

namespace PelbeVan.ViewModel.CRM
{
    /// <summary>
    /// Interaction logic for vmLeadsPipline.xaml
    /// </summary>
    public partial class vmLeadsPipline : UserControl
    {
        public MainClass _mainclass = new MainClass();
        public vmLeadsPipline()
        {
            InitializeComponent();

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            
            // The DataContext is the shared static list, so every instance of this control binds
            // to the same lead data.
            DataContext = CrmStatic._leadList;
            CrmStatic._leadList.LoadLead();
        }

        private void AddLeadBtn(object sender, RoutedEventArgs e)
        {
            PelbeVanMainHelper.addLeadsFn();
        }

        private void ReloadBtn(object sender, RoutedEventArgs e)
        {
            CrmStatic._leadList.LoadLead();
        }

        private void btnExcel_CLick(object sender, RoutedEventArgs e)
        {
            PelbevanCRMHelper2.LeadsExcelUpload();
        }
    }
    
}
