/*
 * The summary card for bill fields hands Enter/Tab navigation and numeric-only input to shared
 * helpers. CommitBillNoBinding lets the payment panel force the bill-number text into its binding
 * source before a save.
 */
using PelbeVan.cs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;
using Wpf.Ui.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCInventorySummaryCard.xaml
    /// </summary>
    public partial class UCInventorySummaryCard : UserControl
    {
        public UCInventorySummaryCard()
        {
            InitializeComponent();
        }
        private void NextTab(object sender, System.Windows.Input.KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
        }

        public void CommitBillNoBinding()
        {
            // The null-conditional chain does nothing when the text box or its binding is missing.
            // Otherwise UpdateSource writes the current text even though focus has not left the
            // box.
            this.txtPurchaseBillNo?.GetBindingExpression(Wpf.Ui.Controls.TextBox.TextProperty)?.UpdateSource();
        }
    }
}
