using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;

namespace PelbeVan.Dialogs.Sales
{
    /// <summary>
    /// The rental period of a bill line (or its switch to a plain sale) over RentalPeriodEditVM:
    /// dates, units and period, the slabs and the price they give. Done writes the line, Cancel
    /// puts the line back as it was; either closes the dialog. VM.Confirmed tells the caller which.
    /// </summary>
    public partial class RentalPeriodEdit : UserControl
    {
        public RentalPeriodEditVM VM { get; }

        public RentalPeriodEdit(InvoiceData invoiceData, InvoiceMainDatas parent = null, double? stock = null)
        {
            VM = new RentalPeriodEditVM(invoiceData, parent);
            VM.CloseFn = () => Window.GetWindow(this)?.Close();
            DataContext = VM;
            InitializeComponent();
            if (stock.HasValue)
            {
                tbStock.Text = "In stock: " + stock.Value.ToString("0.###", CultureInfo.CurrentCulture);
                tbStock.Visibility = Visibility.Visible;
            }
        }
    }
}
