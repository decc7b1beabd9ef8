/*
 * Shows the POS pay view bound to the given invoice, and runs the invoice's cancel-pay command
 * once the view unloads.
 */
#nullable restore
#pragma warning disable CS8600, CS8632
using ZendeRix.Models.SalesModel;
using ZendeRix.cs;
using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;

namespace PelbeVan.UI.Sales;

public partial class UC_PosPayDialog : UserControl
{
    private readonly InvoiceMainDatas _inv;
    public UC_PosPayDialog(InvoiceMainDatas inv)
    {
        InitializeComponent();
        _inv = inv;
        DataContext = inv;
        // Exceptions from the cancel command are swallowed so unloading goes on.
        Unloaded += (_, __) => { try { _inv?.CancelPosPayBtn?.Execute(null); } catch { } };
    }
}
