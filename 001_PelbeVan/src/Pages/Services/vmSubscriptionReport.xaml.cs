/*
 * Page with only generated component setup; its behaviour comes from its markup and bindings.
 */
using PelbeVan.ViewModel;
using System.Windows.Controls;

namespace PelbeVan.Pages.Services
{
    /// <summary>
    /// Interaction logic for vmSubscriptionReport.xaml
    /// </summary>
    public partial class vmSubscriptionReport : Page
    {
        public vmSubscriptionReport()
        {
            InitializeComponent();
        }
    }
}
