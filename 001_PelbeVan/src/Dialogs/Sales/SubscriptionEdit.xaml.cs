using ZendeRix.Models.SalesModel;
using System.Windows.Controls;

namespace PelbeVan.Dialogs.Sales
{
    /// <summary>
    /// Interaction logic for SubscriptionEdit.xaml
    /// </summary>
    public partial class SubscriptionEdit : UserControl
    {


        public SubscriptionEdit(InvoiceData _InvoiceData)
        {
            // This sets the caller's object so that an unset start date defaults to now before
            // binding reads it.
            _InvoiceData.moreDetails.sub_start = !_InvoiceData.moreDetails.sub_start.HasValue ? DateTime.Now : _InvoiceData.moreDetails.sub_start;
            this.DataContext = _InvoiceData;
            InitializeComponent();
        }

        // Done closes the dialog window; the caller then reads the dates off the line.
        private void Done_Click(object sender, System.Windows.RoutedEventArgs e) => System.Windows.Window.GetWindow(this)?.Close();




    }
}
