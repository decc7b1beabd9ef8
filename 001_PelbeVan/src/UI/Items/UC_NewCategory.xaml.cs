/*
 * Binds a department view model to a user control and makes the view model's close request cancel
 * the caller's token source.
 */
using PelbeVan.cs;
using ZendeRix.VM.Stock;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.Items
{
    public partial class UC_NewCategory : UserControl
    {
        CancellationTokenSource cancellationTokenSource;

        public UC_NewCategory(CancellationTokenSource _cancellationTokenSource, DepartmentVM VM)
        {
            cancellationTokenSource = _cancellationTokenSource;

            this.DataContext = VM;
            InitializeComponent();
            VM.CloseFn = () =>
            {
                cancellationTokenSource.Cancel();
            };
        }
        private void NextTab(object sender, KeyEventArgs e)
        {
            // Key events are handed as they are to a shared helper method.
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
    }
}
