namespace PelbeVan.UI.Dashbord;

using Wpf.Ui.Controls;
using System.Windows.Controls;

/// <summary>
/// Dashboard widget that hosts a MultiLine TextBox for taking notes.
/// </summary>
public partial class WidgetNotes : UserControl
{
    public WidgetNotes()
    {
        // The notes box gets all its behaviour from the XAML; this class adds none.
        InitializeComponent();
    }
}
