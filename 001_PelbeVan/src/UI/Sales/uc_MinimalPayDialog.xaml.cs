/*
 * Payment dialog content whose action button closes the window hosting it; if it has no window,
 * nothing happens.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Sales;

/// <summary>
/// Минимальный экран оплаты.
/// </summary>
public partial class UC_MinimalPayDialog : UserControl
{
    public UC_MinimalPayDialog()
    {
        InitializeComponent();
    }

    private void DialogActionButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = Window.GetWindow(this);
        dialog?.Close();
    }
}
