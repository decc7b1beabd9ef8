/*
 * Shows a change dialog for one order through UCOrderChangeVM, passing the caller's
 * CancellationTokenSource along; the view model closes the hosting window through the CloseFn
 * callback.
 */
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Dialogs.Sales
{
    /// <summary>
    /// Interaction logic for UCOrderChange.xaml
    /// </summary>
    public partial class UCOrderChange : UserControl
    {


        /// <summary>
        /// The token source is handed to the view model as is, so the caller shares it with the
        /// dialog.
        /// </summary>
        public UCOrderChange(CurOrders singleOrder, CancellationTokenSource cancellationTokenSource)
        {
            this.DataContext = new UCOrderChangeVM(singleOrder, cancellationTokenSource);
            InitializeComponent();
            (this.DataContext as UCOrderChangeVM).CloseFn = () => CloseTheWindow();

        }



        private void CloseTheWindow()
        {
            Window window = Window.GetWindow(this);
            if (window != null)
            {
                window.Close();
            }


        }
    }
}
