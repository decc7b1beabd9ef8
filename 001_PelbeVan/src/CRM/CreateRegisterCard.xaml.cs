/*
 * Window that creates a register card through CreateRegisterCardVM. The constructor hands the view
 * model callbacks for opening the CustRegHead and JobCardOptions dialogs and for closing the
 * window. Window_Loaded then tells the view model that the view is ready.
 */
using PelbeVan.cs;
using PelbeVan.Controls;
using PelbeVan.CRM.JobCard;
using ZendeRix.Models;
using ZendeRix.VM.Crm;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PelbeVan.CRM
{
    public partial class CreateRegisterCard : Wpf.Ui.Controls.FluentWindow
    {
        public CreateRegisterCard()
        {
            InitializeComponent();
            var vm = new CreateRegisterCardVM();
            vm.OpenCustRegHeadDialog = () =>
            {
                Window CustRegHead = new CustRegHead();
                CustRegHead.Topmost = true;
                CustRegHead.ShowDialog();
                // Runs after the modal dialog closes, so form types added there are reloaded; the
                // returned task is not awaited.
                vm.ReloadFormTypesAsync();
            };
            vm.OpenJobCardOptionsDialog = opt =>
            {
                // A null option opens no dialog.
                if (opt != null)
                    new JobCardOptions(opt).ShowDialog();
            };
            vm.RequestCloseWindow = Close;
            DataContext = vm;

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is CreateRegisterCardVM vm)
                vm.OnViewLoaded();
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
    }
}
