using ZendeRix.VM.Sales;
using System.Windows.Controls;

namespace PelbeVan.Pages.Sales
{
    /// <summary>
    /// Interaction logic for CounterCenter.xaml
    /// </summary>
    public partial class CounterCenter : Page
    {
        /// <summary>
        /// Created with the page, so each page instance gets its own view model.
        /// </summary>
        private readonly CounterCenterVM VM = new CounterCenterVM();

        public CounterCenter()
        {
            InitializeComponent();
            DataContext = VM;
            // The figures are read each time the page is shown, so they follow the bills since.
            Loaded += async (_, _) => await VM.LoadAsync();
        }
    }
}
