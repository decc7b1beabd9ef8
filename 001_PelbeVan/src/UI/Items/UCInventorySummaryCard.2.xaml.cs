/*
 * Summary card code-behind that forwards key-down and text-input events from its fields to static
 * methods of PelbeVanHelper1, where the handling lives.
 */
#region Using Directives


using System.Windows.Input;
using PelbeVan.cs;

#endregion

namespace PelbeVan.UI.Items;

public partial class UCInventorySummaryCard :System.Windows.Controls.UserControl
{

    public UCInventorySummaryCard()
    {
        InitializeComponent();
    }
    private void NextTab(object sender, KeyEventArgs e)
    {
        PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
    }
    private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
    }
}
