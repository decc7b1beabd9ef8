using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.UI;

public partial class UCFluentReportCard : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; it holds no logic of its own.
    /// </summary>
    public UCFluentReportCard()
    {
        InitializeComponent();
    }
}
