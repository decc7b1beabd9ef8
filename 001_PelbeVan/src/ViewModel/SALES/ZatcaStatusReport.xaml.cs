/*
 * Code-behind that forwards the actions of a ZATCA status report to one ZatcaStatusVM. Loading
 * awaits Initialize, then binds the view model and selects the first status option. The list
 * button awaits LoadZatcaList, and submit calls SubmitSelected without awaiting. A change of
 * selection scrolls the view model's SelectedFatoora into view.
 */
using PelbeVan.cs;
using ZendeRix.VM;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.SALES
{
    /// <summary>
    /// Interaction logic for ZatcaStatusReport.xaml
    /// </summary>
    public partial class ZatcaStatusReport : UserControl
    {
        ZatcaStatusVM VM = new ZatcaStatusVM();
        public ZatcaStatusReport()
        {
            InitializeComponent();
        }

        private async void taxbtn_Click(object sender, RoutedEventArgs e)
        {
            await VM.LoadZatcaList(); 
        }

        private void print_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btn_excel_clickR(object sender, RoutedEventArgs e)
        {
        }

        private void btn_sync_clickR(object sender, RoutedEventArgs e)
        {

        }
        async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            await VM.Initialize();
            DataContext = VM;
            status.SelectedIndex = 0;

        }

        private void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
            VM.SubmitSelected();
        }

        /// <summary>The ZATCA playground window (CSR and the XML of a bill of this report).</summary>
        private void btnPlayground_Click(object sender, RoutedEventArgs e)
        {
            // Each click creates and shows a new non-modal window, and Show returns at once.
            new global::PelbeVan.Finance.ZatcaPlayground().Show();
        }

        private void listReport_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early when the view model holds no SelectedFatoora, so ScrollIntoView only
            // runs with an item.
            if (VM.SelectedFatoora == null) return;
            listReport.ScrollIntoView(VM.SelectedFatoora);
        }
    }
}
