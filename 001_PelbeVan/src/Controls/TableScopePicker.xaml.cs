/*
 * Clears FaceButton's checked state both when the Done click handler runs and whenever the control
 * unloads.
 */
using System.Windows;

namespace PelbeVan.Controls;

public partial class TableScopePicker
{
    public TableScopePicker()
    {
        InitializeComponent();
        Unloaded += (_, _) => FaceButton.IsChecked = false;
    }

    private void DoneClick(object sender, RoutedEventArgs e)
    {
        FaceButton.IsChecked = false;
    }
}
