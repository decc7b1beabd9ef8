/*
 * Loads the transporter details markup and hands its key events to the shared helper's NextTab
 * routine.
 */
using PelbeVan.cs;

namespace PelbeVan.UI.Sales;

public partial class UC_TransporterDetails
{
    public UC_TransporterDetails()
    {
        InitializeComponent();
    }

    private void NextTab(object sender, System.Windows.Input.KeyEventArgs e)
    {
        PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
    }
}
