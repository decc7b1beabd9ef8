/*
 * User control with a ShowAttachedMenus bool dependency property, defaulting to true, for its XAML
 * to bind. The code behind only initializes the component.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI;

public partial class UCFluentMenuCard : UserControl
{
    public static readonly DependencyProperty ShowAttachedMenusProperty = DependencyProperty.Register(
            nameof(ShowAttachedMenus),
            typeof(bool),
            typeof(UCFluentMenuCard),
            new PropertyMetadata(true));

    public bool ShowAttachedMenus
    {
        get => (bool)GetValue(ShowAttachedMenusProperty);
        set => SetValue(ShowAttachedMenusProperty, value);
    }

    public UCFluentMenuCard()
    {
        InitializeComponent();
    }
}
