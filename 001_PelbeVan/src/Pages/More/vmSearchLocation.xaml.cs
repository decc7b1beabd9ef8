/*
 * A WPF page whose code-behind only loads its XAML layout and keeps no state of its own.
 */
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.cs;

namespace PelbeVan.Pages.More;

/// <summary>
/// Interaction logic for vmSearchLocation.xaml
/// </summary>
public partial class vmSearchLocation : Page
{
    public vmSearchLocation()
    {
        InitializeComponent();
    } 
}
