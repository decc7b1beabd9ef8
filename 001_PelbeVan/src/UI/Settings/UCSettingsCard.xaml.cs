/*
 * A reusable settings card whose header, description, icon and settings content are dependency
 * properties, so XAML can bind or style them. The wrappers only get and set the registered values.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.UI.Settings;

public partial class UCSettingsCard : UserControl
{
    public UCSettingsCard()
    {
        this.InitializeComponent();
    }

    public string Header
    {
        get => (string)GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public SymbolRegular HeaderIcon
    {
        get => (SymbolRegular)GetValue(HeaderIconProperty);
        set => SetValue(HeaderIconProperty, value);
    }

    /// <summary>
    /// Typed as object so any content or model can be placed in the card.
    /// </summary>
    public object Settings
    {
        get => GetValue(SettingsProperty);
        set => SetValue(SettingsProperty, value);
    }

    /// <summary>
    /// Header and Description default to an empty string rather than null until they are set.
    /// </summary>
    public static readonly DependencyProperty HeaderProperty
        = DependencyProperty.Register("Header", typeof(string), typeof(UCSettingsCard),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DescriptionProperty
        = DependencyProperty.Register("Description", typeof(string), typeof(UCSettingsCard),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Without metadata, HeaderIcon defaults to default(SymbolRegular) and Settings defaults to
    /// null.
    /// </summary>
    public static readonly DependencyProperty HeaderIconProperty
        = DependencyProperty.Register("HeaderIcon", typeof(SymbolRegular), typeof(UCSettingsCard));

    public static readonly DependencyProperty SettingsProperty
        = DependencyProperty.Register("Settings", typeof(object), typeof(UCSettingsCard));
}
