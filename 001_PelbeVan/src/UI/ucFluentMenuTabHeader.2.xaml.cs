using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI;

public partial class UCFluentMenuTabHeader : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; it holds no logic of its own.
    /// </summary>
    public UCFluentMenuTabHeader()
    {
        InitializeComponent();
    }
}
