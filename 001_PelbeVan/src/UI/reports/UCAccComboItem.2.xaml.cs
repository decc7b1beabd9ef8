/*
 * Code-behind for an account combo item user control, which loads its XAML markup when
 * constructed.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix;
using PelbeVan.cs;
using PelbeVan.Controls;

namespace PelbeVan.UI.reports;

public partial class UCAccComboItem : UserControl
{
    public UCAccComboItem()
    {
        InitializeComponent();
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
    }
}
