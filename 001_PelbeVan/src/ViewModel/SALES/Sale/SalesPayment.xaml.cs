/*
 * Code-behind for the sales payment panel. It loads its XAML, sends key events on to
 * PelbeVanHelper1.NextTab and filters typed text through PelbeVanHelper.IsTextNumeric.
 */
using PelbeVan.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace PelbeVan.ViewModel.SALES.Sale
{
    /// <summary>
    /// Interaction logic for SalesPayment.xaml
    /// </summary>    
    public partial class SalesPayment : UserControl
    {
        public SalesPayment()
        {
            InitializeComponent();
        }

        private void txt_GotFocus(Object sender, RoutedEventArgs e)
        {

        }
        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Typed text counts as handled, and goes no further, whenever IsTextNumeric returns
            // true for it.
            e.Handled = PelbeVanHelper.IsTextNumeric(e.Text);
        }
    }
}
