/*
 * Dialog that shows the given order through its data context and closes when its close button is
 * clicked.
 */
using System.Windows;
using ZendeRix.Models;

namespace PelbeVan.Pages.More;

public partial class AmazonOrderDetailDialog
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
