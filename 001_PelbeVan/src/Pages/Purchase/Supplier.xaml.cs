/*
 * Code-behind for the supplier page; it does nothing beyond loading the XAML-defined UI.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZendeRix;
using ZendeRix.Models;
using ZendeRix.VM;

namespace PelbeVan.Pages.Purchase;

public partial class Supplier : Page
{

    public Supplier()
    {
        InitializeComponent();
    }

}
