/*
 * Re-raises a click on its button, or a left mouse press on the control itself, through
 * OnControlClickEvent, passing its DataContext as the sender so listeners get the bound item
 * rather than the control.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.Items;
/// <summary>
/// Interaction logic for ScatItem.xaml
/// </summary>
public partial class ScatItem : UserControl
{
    public delegate void MyControlClickEvent(object sender, RoutedEventArgs e);
    public event MyControlClickEvent OnControlClickEvent;
    public ScatItem()
    {
        InitializeComponent();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
       OnControlClickEvent?.Invoke(DataContext,e);
    }

    private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {

    }

    private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        OnControlClickEvent?.Invoke(DataContext, e);

    }
}
