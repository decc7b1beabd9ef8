/*
 * Hosts the payment step of a purchase inventory entry, using one InventoryVM as both field and
 * DataContext. When loaded, it takes keyboard focus, refreshes the supplier balance and marks the
 * payment as a purchase. For a new invoice it picks a default payment method from organisation
 * rules, then seeds totals and loads any existing payments. Ctrl+S, the save button and the print
 * button all go through SaveInventory. SaveInventory commits the bill-number edit in the summary
 * card and delegates to the view model. On success it reloads the supplier list and closes the
 * host window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCInventoryPayment.xaml
    /// </summary>
    public partial class UCInventoryPayment : UserControl
    {
        private InventoryVM VM;
        public UCInventoryPayment(InventoryVM _vm)
        {
            // The view model is assigned to DataContext before InitializeComponent, so the XAML
            // bindings already resolve against it while the markup is built.
            this.VM = _vm;
            this.DataContext = VM;
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // UserControl is not focusable by default, so Focus would not take effect without this
            // line and the preview key handler would not see keystrokes aimed at the control
            // itself.
            this.Focusable = true;
            this.Focus();
            Handlers();

            // Refresh the supplier balance before loading payment data,
            // so the UI always shows the latest figure.
            if (VM?.SupplierX != null && !string.IsNullOrEmpty(VM.SupplierX.SupplierId))
                await VM.RefreshSupplierBalance();

            // Set invoice context flags BEFORE loading payments so header button visibility is correct
            if (VM?.invMore?.PayX != null)
            {
                // Only set default method checkboxes if editing a new invoice (all are false)
                if (!VM.invMore.PayX.XCash && !VM.invMore.PayX.XDue &&
                    !VM.invMore.PayX.XBank && !VM.invMore.PayX.XCard &&
                    !VM.invMore.PayX.XWallet && !VM.invMore.PayX.XPart)
                {
                    VM.invMore.PayX.IsPurchase = true; // Set BEFORE LoadAdditionalPaymentsAsync
                    
                    // If organisation rules or their payment settings are null, defaultMethod is
                    // null, no case matches and the code falls through to cash below.
                    var defPay = PelbevanPref._orgRules?.InvPay;
                    string defaultMethod = defPay?.PayDefault;
                    bool methodSet = false;
                    
                    // For example, "due" on a bill where HasPayee is false leaves methodSet false,
                    // so cash is chosen. An unknown string behaves the same way.
                    switch (defaultMethod)
                    {
                        case "cash":
                            VM.invMore.PayX.XCash = true;
                            methodSet = true;
                            break;
                        case "due":
                            if (VM.invMore.PayX.HasPayee) // only for supplier bill
                            {
                                VM.invMore.PayX.XDue = true;
                                methodSet = true;
                            }
                            break;
                        case "bank":
                            VM.invMore.PayX.XBank = true;
                            methodSet = true;
                            break;
                        case "wallet":
                            if (VM.invMore.PayX.HasPayee) // only for supplier bill
                            {
                                VM.invMore.PayX.XWallet = true;
                                methodSet = true;
                            }
                            break;
                        case "part":
                            VM.invMore.PayX.XPart = true;
                            methodSet = true;
                            break;
                    }
                    
                    // If no config set or invalid config, default to cash
                    if (!methodSet)
                        VM.invMore.PayX.XCash = true;
                }
                else
                {
                    // Existing draft/order - still need to set context flag before loading
                    VM.invMore.PayX.IsPurchase = true;
                }
                // This runs for both new and existing invoices, and only after IsPurchase has been
                // set in either branch.
                VM.EnsureLoadedWalletCapturedForEdit();
            }

            // Sync payment semantics only after header/flags are fully initialized
            if (VM?.invMore?.PayX != null)
            {
                VM.invMore.PayX.UseSupplierWalletSemantics = VM.SupplierSelected;
                // invTotal must be set before CalcTotalBalance below, which works on the payment
                // object's own copy of the total.
                VM.invMore.PayX.invTotal = VM.invMore.Total;

                // When cash is selected but no amount is entered, the full total is prefilled. For
                // example, with a total of 500 and cash of 0, cash becomes 500 and the balance
                // then works out from that amount.
                if (VM.invMore.PayX.XCash && VM.invMore.PayX.cash == 0)
                    VM.invMore.PayX.cash = VM.invMore.Total;

                VM.invMore.PayX.CalcTotalBalance();
                
                // Load payments if in edit mode (existing bill/order)
                await VM.invMore.PayX.LoadAdditionalPaymentsAsync();
            }
        }

        private void Handlers()
        {
            // Passing true for handledEventsToo makes Ctrl+S reach this handler even when a child
            // control, such as a text box, has already marked the key as handled.
            this.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(HandleKeyDownEvent), true);
        }

        private async void HandleKeyDownEvent(object sender, KeyEventArgs e)
        {
            // Only the Control bit is masked, so Ctrl+Shift+S or Ctrl+Alt+S also triggers a save.
            if (e.Key == Key.S && (Keyboard.Modifiers & (ModifierKeys.Control)) == (ModifierKeys.Control))
            {
                await SaveInventory(false);
                e.Handled = true;
            }
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            await SaveInventory(false);
        }

        /// <summary>
        /// This is a re-entrancy guard. A second Ctrl+S or click made while a save is still
        /// awaiting returns at once instead of saving twice.
        /// </summary>
        private bool _IsSaving = false;
        public async Task SaveInventory(bool print)
        {
            if (_IsSaving) return;
            _IsSaving = true;

            // Force commit of the pending bill number edit before saving.
            var summaryCard = this.FindName("summaryCard") as UCInventorySummaryCard;
            if (summaryCard != null)
            {
                summaryCard.CommitBillNoBinding();
            }
            else
            {
                // This fallback runs when FindName cannot resolve the name in this control's
                // scope, and it searches the visual tree instead.
                var findSummaryCard = FindVisualChild<UCInventorySummaryCard>(this);
                findSummaryCard?.CommitBillNoBinding();
            }
            
            // The view model's SaveInventory decides success. On false, the window stays open and
            // only the guard flag is reset.
            if (await (this.DataContext as InventoryVM).SaveInventory(print) == true)
            {
                SupplierModel._SupplierList.LastUpdatedTime = null;
                SupplierModel._SupplierList.LoadSupplier();
                VM.AllowSearchSupplier = true;
                // The flag is cleared before the window closes. The line after the if block clears
                // it on the failure path as well.
                _IsSaving = false;
                CloseTheWindow();
            }
            _IsSaving = false;
        }

        private void CloseTheWindow()
        {
            // GetWindow returns null when the control is not hosted in a window, and in that case
            // nothing is closed.
            Window parentWindow = Window.GetWindow(this);  // Gets the parent window automatically
            if (parentWindow != null)
            {
                parentWindow.Close();
            }
        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel closes the host window without calling any save or draft method.
            var win = Window.GetWindow(this);
            if (win != null) win.Close();

        }

        private async void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // This is the print path: it uses the same save and close flow, passing print as true
            // to the view model.
            await SaveInventory(true);
        }

        // Helper method to find visual child of specific type
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;

            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            // The search is depth-first pre-order. Each child is tested before its descendants, so
            // the first match in tree order is returned. It returns null when no descendant is of
            // type T.
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                
                if (child is T result)
                    return result;
                
                var descendant = FindVisualChild<T>(child);
                if (descendant != null)
                    return descendant;
            }
            return null;
        }
    }
}
