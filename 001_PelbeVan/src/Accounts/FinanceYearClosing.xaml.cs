/*
 * Runs a wizard for closing a financial year, with every step shown on its own tab of tabMain and
 * all state held in the FinancialYearVM FY. The Next handlers move through the tabs in the order
 * DB, Invoice, Inventory, Stock, Trnx, Closing, Copy and Finish. Each Next handler switches the
 * tab first and then awaits FY's loader for that step, so the tab shows while its data loads. Prev
 * handlers go back one tab and mostly put FY.ConstandMode back to that step's mode, and Reload
 * handlers run a tab's loaders again.
 */
using ZendeRix;
using ZendeRix.VM;
using System;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Constants;

namespace PelbeVan.Accounts
{
    /// <summary>
    /// Interaction logic for FinanceYearClosing.xaml
    /// </summary>
    public partial class FinanceYearClosing : Window
    {
        /// <summary>
        /// The single view model shared by every handler; it becomes the DataContext only once it
        /// has been initialized.
        /// </summary>
        public FinancialYearVM FY { get; set; } = new();

        public FinanceYearClosing()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {

            // Awaiting initialize before setting DataContext means bindings first see the
            // initialized state and not an empty view model.
            await FY.initialize();
            TabHide();
            this.DataContext = FY;
        }

        /// <summary>
        /// Hides every tab header by giving all TabItem containers a Collapsed style, so users can
        /// only move between steps with the buttons. The tab named by tabItem is then selected in
        /// code, and that name must match a TabItem in the XAML or FindName returns null.
        /// </summary>
        public void TabHide(string tabItem = "tabDB")
        {
            var tabItemStyle = new Style();
            tabItemStyle.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
            tabMain.ItemContainerStyle = tabItemStyle;
            (tabMain.FindName(tabItem) as TabItem).IsSelected = true;
        }

        private async void btnNext0_Click(object sender, RoutedEventArgs e)
        { 
            TabHide("tabInvoice");
            await FY.LoadInvoiceDetails();
        }

        private void btnPrev1_Click(object sender, RoutedEventArgs e)
        {
            TabHide("tabDB");
            FY.ConstandMode = FinanceYearMode.initialize;
        }

        private void btnNext1_Click(object sender, RoutedEventArgs e)
        {
            TabHide("tabInventory");
            FY.LoadInventory();
           
        }

        private async void btnNext12_Click(object sender, RoutedEventArgs e)
        {
            TabHide("tabTrnx");
            await FY.LoadAccountDetails();
        }

        private void btnPrev12_Click(object sender, RoutedEventArgs e)
        {
            TabHide("tabInvoice"); 
            FY.ConstandMode = FinanceYearMode.CheckingInvoice;
        }

        private async void btnNext1_5_Click(object sender, RoutedEventArgs e)
        {
            TabHide("tabStock");
            await FY.LoadStockTable();
        }

        private void btnPrev1_5_Click(object sender, RoutedEventArgs e)
        {
            TabHide("tabInventory");
            FY.ConstandMode = FinanceYearMode.CheckingInventory;
            
        }

        private void btnPrev2_Click(object sender, RoutedEventArgs e)
        {
            FY.ConstandMode = FinanceYearMode.AccountTransaction;
            TabHide("tabTrnx");
        }

        private async void btnNext2_Click(object sender, RoutedEventArgs e)
        {
            TabHide("tabClosing");
            await FY.LoadAccountBalance();

        }

        private void btnPrev3_Click(object sender, RoutedEventArgs e)
        {
            TabHide("tabStock");
            FY.ConstandMode = FinanceYearMode.Stock;
            
        }

        private async void btnNext3_Click(object sender, RoutedEventArgs e)
        {
            TabHide("tabCopy");
            // Moving to tabCopy is the step that saves the financial year; the tab changes before
            // the save is awaited.
            await FY.SaveFinancialYear();

        }

        private void btnPrev4_Click(object sender, RoutedEventArgs e)
        {

            TabHide("tabClosing");
        }

        private void btnNext4_Click(object sender, RoutedEventArgs e)
        {
            TabHide("tabFinish");
            FY.ConstandMode = FinanceYearMode.Finish;
        }

        private void btnFinish_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void btnInvReload_Click(object sender, RoutedEventArgs e)
        {
            // Reloads the invoice step in this order: the invoice grid first, then orders, then
            // estimates, each awaited before the next.
            await FY.LoadInvoiceGrid();
            await FY.LoadOrder();
            await FY.LoadEst();
        }

        private async void btnStockReload_Click(object sender, RoutedEventArgs e)
        {
            await FY.LoadStockTable();
        }

        private async void btnAccReload_Click(object sender, RoutedEventArgs e)
        {
            await FY.LoadAccountBalance();
        }

        private async void btnTrnxPaymentReload_Click(object sender, RoutedEventArgs e)
        {
            await FY.LoadAccountDetails();
        }

        private void btnInventoryReload_Click(object sender, RoutedEventArgs e)
        {
            FY.LoadInventory();
        }
    }
}
