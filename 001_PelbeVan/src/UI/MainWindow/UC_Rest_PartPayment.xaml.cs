/*
 * Code-behind for the part-payment panel, which only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;

namespace PelbeVan.UI.MainWindow;

/// <summary>
/// Interaction logic for UC_Rest_PartPayment.xaml
/// </summary>
public partial class UC_Rest_PartPayment : UserControl
{
    public UC_Rest_PartPayment()
    {
        InitializeComponent();
    }
}
