/*
 * Code-behind with no logic of its own; the constructor only builds the page from its markup.
 */
using ZendeRix;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM.Sales;

namespace PelbeVan.Pages.Sales;

public partial class ShiftClosing : Page
{
    public ShiftClosing()
    {
        InitializeComponent();
    }
}
