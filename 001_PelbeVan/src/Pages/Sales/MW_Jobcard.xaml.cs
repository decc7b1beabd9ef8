/*
 * Runs the job card page: it keeps the form column's width across sessions in a small text file,
 * drives keyboard and mouse choice in the customer search, and shows a header action bar on the
 * main window while the page is loaded. Loaded sets that bar and starts staff, job intake and
 * customer loading, and Unloaded removes it. Each path that chooses a customer ends in
 * CommitJcCustomerFromList.
 */
using PelbeVan.ViewModel;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using PelbeVan.cs;

namespace PelbeVan.Pages.Sales
{
    /// <summary>
    /// Interaction logic for MW_Jobcard.xaml
    /// </summary>
    public partial class MW_Jobcard : Page
    {
        public MW_Jobcard()
        {
            InitializeComponent();
            Loaded += SalePage_Loaded;
            Unloaded += SalePage_Unloaded;
            // Called after InitializeComponent, because JCFormColumn must already exist before the
            // stored width can be applied.
            RestoreFormWidth();
        }

        private static string FormWidthFile =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelbeVan", "jobcard-form-width");

        private void RestoreFormWidth()
        {
            try
            {
                if (!System.IO.File.Exists(FormWidthFile)) return;
                if (!double.TryParse(System.IO.File.ReadAllText(FormWidthFile).Trim(),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var width)) return;
                // The upper bound leaves 520 pixels of work area for the rest of the page and is
                // never below MinWidth, which keeps Math.Clamp from throwing. With a 1920-wide
                // work area, a stored 1600 becomes 1400. A missing file, an unparsable number or
                // any exception leaves the XAML width.
                var max = System.Math.Max(JCFormColumn.MinWidth, SystemParameters.WorkArea.Width - 520);
                JCFormColumn.Width = new GridLength(System.Math.Clamp(width, JCFormColumn.MinWidth, max));
            }
            catch { }
        }

        private void JCFormSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(FormWidthFile)!;
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                // Saved as a whole number in invariant culture so RestoreFormWidth parses it the
                // same way in any locale. A failed write is ignored.
                System.IO.File.WriteAllText(FormWidthFile,
                    JCFormColumn.ActualWidth.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
            }
            catch { }
        }

        // Arrow Down in the customer search box hands focus to the list's first entry.
        private void JcCustomerSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down && jcCustomerList.Items.Count > 0)
            {
                // Marking the key handled keeps the text box from acting on Arrow Down itself.
                e.Handled = true;
                jcCustomerList.Focus();
                jcCustomerList.SelectedIndex = 0;
            }
        }

        // Enter in the search box commits the top filtered customer.
        private void JcCustomerSearch_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            if (DataContext is ZendeRix.Models.SalesModel.InvoiceMainDatas vm
                && vm.CustomerFilterList != null && vm.CustomerFilterList.Any())
            {
                jcCustomerList.SelectedIndex = 0;
                CommitJcCustomerFromList();
            }
        }

        // Enter / click on the customer list commits THAT row (one rule everywhere).
        private void JcCustomerList_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                CommitJcCustomerFromList();
            }
            else if (e.Key == Key.Up && jcCustomerList.SelectedIndex == 0)
            {
                // Arrow Up on the first row sends focus back to the search box, the reverse of the
                // Arrow Down step.
                jcCustomerSearch.Focus();
            }
        }

        private void JcCustomerList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CommitJcCustomerFromList();
        }

        private async void CommitJcCustomerFromList()
        {
            if (DataContext is not ZendeRix.Models.SalesModel.InvoiceMainDatas vm) return;
            // Nothing happens without an InvoiceMainDatas context, or when the selected row is not
            // a Customer, as with an empty selection.
            if (jcCustomerList.SelectedItem is not ZendeRix.Models.SalesModel.Customer selected) return;
            // The customer is put on the bill (read in full by its id) before OnSelectCust runs.
            vm.CustomerSelected = selected;
            await ZendeRix.cs.PelbeVanInvoiceHelper.SelectCustomer(vm, selected.cosid);
            await vm.OnSelectCust();
        }

        private void SalePage_Loaded(object sender, RoutedEventArgs e)
        {
            SetBreadcrumbActions();
            // Agent's view of staff + blocking intake.
            if (DataContext is ZendeRix.Models.SalesModel.InvoiceMainDatas vm)
            {
                ZendeRix.cs.PelbeVanInvoiceHelper.RestoreStaffComboFromAgent(vm);
                // The intake refresh and customer load are not awaited, so the page shows before
                // they finish and their exceptions do not reach this handler.
                _ = ZendeRix.cs.PelbeVanInvoiceHelper.RefreshJobIntakeAsync(vm);
                // The customers the customer search (CustomerFilterList) lists.
                _ = ZendeRix.cs.PelbeVanInvoiceHelper.LoadAllCustomer();
            }
        }

        private void SalePage_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBreadcrumbActions();
            if (DataContext is ZendeRix.Models.SalesModel.InvoiceMainDatas vm)
                vm.SearchItemFocus = () => ucItemSearch.uidtxt.Focus();
        }

        private UI.Sales.UC_TradingTopActionButtons? _headerActions;

        private void SetBreadcrumbActions()
        {
            // The action bar shares this page's DataContext, so its buttons work on the same
            // invoice.
            _headerActions = new UI.Sales.UC_TradingTopActionButtons
            {
                DataContext = DataContext
            };
            MainStatic.mainVM.RightHeaderContent = _headerActions;
        }

        private void ClearBreadcrumbActions()
        {
            MainStatic.mainVM.RightHeaderContent = null;
        }

        private static bool IsTextremove(string str)
        {
            // The pattern matches any character other than a comma or an apostrophe, so the result
            // is true only for an empty string or one made of those two: ",'" gives true, "a,"
            // gives false.
            var reg = new Regex("[^,']");
            return !reg.IsMatch(str);
        }
    }
}
