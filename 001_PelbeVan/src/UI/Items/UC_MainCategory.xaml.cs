/*
 * Shows a department view model in a user control and turns the view model's close request into
 * cancellation of a token source supplied by the caller.
 */
using PelbeVan.cs;
using ZendeRix.VM.Stock;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.Items
{
    public partial class UC_MainCategory : UserControl
    {
        CancellationTokenSource cancellationTokenSource;

        public UC_MainCategory(CancellationTokenSource _cancellationTokenSource, DepartmentVM VM)
        {
            cancellationTokenSource = _cancellationTokenSource;

            this.DataContext = VM;
            InitializeComponent();
            // The callback captures the field, so cancelling affects the very token source
            // instance the caller passed in.
            VM.CloseFn = () =>
            {
                cancellationTokenSource.Cancel();
            };
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
    }
}
