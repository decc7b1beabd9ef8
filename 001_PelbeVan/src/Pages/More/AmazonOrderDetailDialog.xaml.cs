/*
 * A modal window that shows one Amazon order; the order passed in becomes the data context for its
 * XAML bindings, and the close button closes it.
 */
using System.Windows;
using System.Windows.Controls;
using WPFUI = Wpf.Ui.Controls;
using ZendeRix.Models;

namespace PelbeVan.Pages.More;

/// <summary>
/// Interaction logic for AmazonOrderDetailDialog.xaml
/// </summary>
public partial class AmazonOrderDetailDialog : WPFUI.FluentWindow
{
    public AmazonOrderDetailDialog(AmazonOrder order)
    {
        InitializeComponent();
        DataContext = order;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
