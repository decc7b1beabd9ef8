/*
 * Code-behind for the sale side panel. Apart from loading its XAML, it passes key events to
 * PelbeVanHelper1.NextTab and filters typed text through PelbeVanHelper.IsTextNumeric.
 */
using PelbeVan.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.ViewModel.SALES.Sale
{
    /// <summary>
    /// Interaction logic for SaleSide.xaml
    /// </summary>    
    public partial class SaleSide : UserControl
    {
        public SaleSide()
        {
            InitializeComponent();

        }
        private void txt_GotFocus(Object sender, RoutedEventArgs e)
        {

        }
        private void NextTab(object sender, KeyEventArgs e)
        {
            // The original sender goes along so the helper acts on the control that raised the
            // key.
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Input is marked handled, so it goes no further, whenever IsTextNumeric returns true
            // for the typed text.
            e.Handled = PelbeVanHelper.IsTextNumeric(e.Text);
        }

        private void ceditbtn_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
