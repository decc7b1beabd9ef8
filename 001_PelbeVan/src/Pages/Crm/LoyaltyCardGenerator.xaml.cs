/*
 * A page that gives its LoyaltyCardGeneratorVM a callback for opening the batch-add dialog. The
 * callback is attached on Loaded and on every DataContext change. On a change it is first removed
 * from the old view model, so a replaced view model no longer points at this page. ShowBatchDialog
 * opens LoyaltyCardBatchAdd modally for the batch view model it is given.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Crm;

namespace PelbeVan.Pages.CRM
{
    /// <summary>
    /// Interaction logic for LoyaltyCardGenerator.xaml
    /// </summary>
    public partial class LoyaltyCardGenerator : Page
    {
        public LoyaltyCardGenerator()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            Loaded += (_, _) => WireViewModel(DataContext as LoyaltyCardGeneratorVM);
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is LoyaltyCardGeneratorVM oldVm)
                oldVm.OpenBatchDialog = null;
            WireViewModel(e.NewValue as LoyaltyCardGeneratorVM);
        }

        private void WireViewModel(LoyaltyCardGeneratorVM? vm)
        {
            if (vm != null)
                vm.OpenBatchDialog = ShowBatchDialog;
        }

        private void ShowBatchDialog(LoyaltyCardBatchAddVM batchVm)
        {
            var dialog = new PelbeVan.CRM.LoyaltyCardBatchAdd(batchVm);
            // The dialog is owned by the window that hosts this page. ShowDialog blocks the
            // callback until the dialog closes.
            dialog.Owner = Window.GetWindow(this);
            dialog.ShowDialog();
        }
    }
}
