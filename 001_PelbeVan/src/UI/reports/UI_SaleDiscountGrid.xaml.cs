/*
 * Row control for the sale discount report list. A double-click and three button handlers each
 * find the nearest ListBox ancestor, treat its DataContext as a SaleDiscountReportVM, and run one
 * of its commands with this row's SalesReportSingle DataContext. Double-click runs InvdoubleBtn,
 * while reprint, PDF and delivery run ReprintBtn, PdfBillBtn and PrintBtn. If either cast fails,
 * the event does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.reports
{
    public partial class UI_SaleDiscountGrid : UserControl
    {
        public UI_SaleDiscountGrid()
        {
            InitializeComponent();
            this.MouseDoubleClick += OnMouseDoubleClick;
        }

        private void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var parent = FindParent<ListBox>(this);
            var vm = parent?.DataContext as ZendeRix.VM.Sales.SaleDiscountReportVM;
            if (vm != null && this.DataContext is ZendeRix.VM.PelbeVanReportModel.SalesReportSingle item)
            {
                vm.InvdoubleBtn.Execute(item);
                // Marking the event handled stops the double-click from bubbling to ancestor
                // elements once the command has run.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks up the visual tree starting at the child's parent, so the child itself is never
        /// returned. Returns null when the child is null or no ancestor of type T exists.
        /// </summary>
        private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
        {
            var parent = child == null ? null : System.Windows.Media.VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is T typedParent) return typedParent;
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
            return default;
        }

        private void Reprint_Click(object sender, RoutedEventArgs e)
        {
            var parent = FindParent<ListBox>(this);
            var vm = parent?.DataContext as ZendeRix.VM.Sales.SaleDiscountReportVM;
            if (vm != null && this.DataContext is ZendeRix.VM.PelbeVanReportModel.SalesReportSingle item)
            {
                vm.ReprintBtn.Execute(item);
            }
        }

        private void Pdf_Click(object sender, RoutedEventArgs e)
        {
            var parent = FindParent<ListBox>(this);
            var vm = parent?.DataContext as ZendeRix.VM.Sales.SaleDiscountReportVM;
            if (vm != null && this.DataContext is ZendeRix.VM.PelbeVanReportModel.SalesReportSingle item)
            {
                vm.PdfBillBtn.Execute(item);
            }
        }

        private void Delivery_Click(object sender, RoutedEventArgs e)
        {
            var parent = FindParent<ListBox>(this);
            var vm = parent?.DataContext as ZendeRix.VM.Sales.SaleDiscountReportVM;
            if (vm != null && this.DataContext is ZendeRix.VM.PelbeVanReportModel.SalesReportSingle item)
            {
                // 發貨單：使用 PrintBtn
                vm.PrintBtn.Execute(item);
            }
        }
    }
}
