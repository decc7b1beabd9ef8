/*
 * Window that shows the edit history of either a receipt or an expense record. The view model it
 * binds to depends on which report model overload the caller uses.
 */
using ZendeRix.Models;
using ZendeRix.VM.Finance;

namespace PelbeVan.Finance
{
    /// <summary>
    /// Interaction logic for ReceiptEditHistory.xaml
    /// </summary>
    public partial class ReceiptEditHistory : Wpf.Ui.Controls.FluentWindow
    {
        public ReceiptEditHistory(ZendeRix.Models.ReceiptReportModel obj)
        {
            InitializeComponent();
            DataContext = new ReceiptEditHistoryVM(obj);
        }
        public ReceiptEditHistory(ZendeRix.Models.ExpenceReportListModel obj)
        {
            InitializeComponent();
            DataContext = new ExpenceEditHistoryVM(obj);
        }
    }
}
