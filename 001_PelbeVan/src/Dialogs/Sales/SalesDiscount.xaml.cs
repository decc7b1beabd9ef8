/*
 * Hosts a discount editor for an invoice's lines, backed by a SalesDiscountVM that gets callbacks
 * to set the main grid to 400 wide, collapse the single and total columns, and close the hosting
 * window. When a uniqueId is given, the matching line is selected and scrolled into view, and
 * after layout its text box bound to TotalDiscountWithTax gets focus. Unloading detaches the view
 * model and clears every callback, so it stops reaching back into this control. Key handlers move
 * focus forward or to the done button, and focused text boxes select their whole text.
 */
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PelbeVan.Dialogs.Sales
{
    public partial class SalesDiscount : UserControl
    {
        public InvoiceMainDatas _InvoiceDtx;
        private bool _totalDisc;

        public SalesDiscount(InvoiceMainDatas invoiceMainDatas, bool totalDisc, string uniqueId = "")
        {
            _InvoiceDtx = invoiceMainDatas;

            // These lambdas read grdMain, colSingle and colTotal only when invoked, so the view
            // model must not call them before InitializeComponent below assigns those fields.
            var VM = new SalesDiscountVM(invoiceMainDatas, totalDisc, uniqueId)
            {
                grdMainWidth = () => grdMain.Width = 400,
                colSingleWidth = () => colSingle.Width = new GridLength(0),
                colTotalWidth = () => colTotal.Width = new GridLength(0),
                CloseFn = () => CloseTheWindow()
            };

            InitializeComponent();
            DataContext = VM;

            this.Unloaded += (_, __) =>
            {
                VM.Detach();

                VM.grdMainWidth = null;
                VM.colSingleWidth = null;
                VM.colTotalWidth = null;
                VM.CloseFn = null;
            };
            // This runs before the control is loaded and laid out, which is why the focus step
            // inside is deferred to the dispatcher.
            SelectFromList(uniqueId);
        }

        void FocusNext(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                e.Handled = true; // Prevent default behavior

                // Move focus to the next control
                TraversalRequest request = new TraversalRequest(FocusNavigationDirection.Next);
                (sender as UIElement)?.MoveFocus(request);
            }
        }

        /// <summary>
        /// Handled is left false here, so the key still goes through its normal handling after the
        /// done button takes focus.
        /// </summary>
        void FocusDone(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                donebtn.Focus();
            }
        }

        private void SelectFromList(string uniqueId)
        {
            // An empty or missing id means nothing is preselected.
            if (string.IsNullOrEmpty(uniqueId) || _InvoiceDtx == null || _InvoiceDtx.Data == null)
                return;

            // With duplicate ids the count is above 1, but only the first match is selected.
            var itemset = _InvoiceDtx.Data.Where(x => x.uniqid == uniqueId).Count();
            if (itemset > 0)
            {
                var selectedItem = _InvoiceDtx.Data.Where(x => x.uniqid == uniqueId).FirstOrDefault();
                if (selectedItem != null)
                {
                    // Scroll and select the right item
                    listData.ScrollIntoView(selectedItem);
                    listData.SelectedItem = selectedItem;

                    // Delay focus until after layout
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Selection and scrolling are repeated at Background priority because list
                        // item containers may not exist until layout has run.
                        listData.SelectedItem = selectedItem;
                        listData.ScrollIntoView(selectedItem);

                        // If no container was generated for the item, for example when it is
                        // virtualized out of view, the focus step is skipped.
                        if (listData.ItemContainerGenerator.ContainerFromItem(selectedItem) is ListBoxItem container)
                        {
                            var textBox = FindTextBoxBoundToProperty(container, nameof(InvoiceData.TotalDiscountWithTax));
                            if (textBox != null)
                            {
                                textBox.Focus();
                                textBox.CaretIndex = 0;
                            }
                        }
                    }), DispatcherPriority.Background);
                }


            }
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first TextBox whose Text binding
        /// path equals propertyName exactly, or null when none matches.
        /// </summary>
        private TextBox FindTextBoxBoundToProperty(DependencyObject container, string propertyName)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(container); i++)
            {
                var child = VisualTreeHelper.GetChild(container, i);

                if (child is TextBox textBox)
                {
                    var bindingExpr = BindingOperations.GetBinding(textBox, TextBox.TextProperty);
                    if (bindingExpr?.Path?.Path == propertyName)
                        return textBox;
                }

                var result = FindTextBoxBoundToProperty(child, propertyName);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Selecting all on focus lets typed input replace the current value instead of inserting
        /// into it.
        /// </summary>
        private void TextBoxGotFocus(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBox))
                return;

            var textBox = sender as TextBox;
            textBox.Focus();
            textBox.SelectAll();

        }

        /// <summary>
        /// Does nothing when the control is not hosted in a window.
        /// </summary>
        private void CloseTheWindow()
        {
            Window window = Window.GetWindow(this);
            if (window != null)
            {
                window.Close();
            }


        }
    }
}
