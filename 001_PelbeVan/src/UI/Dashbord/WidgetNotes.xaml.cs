using PelbeVan.cs;
using ZendeRix.Models;
using System.CodeDom;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for WidgetNotes.xaml
    /// </summary>
    public partial class WidgetNotes : UserControl
    {
        public WidgetNotes()
        {
            // Note text lives only in the text box; nothing here loads or saves it.
            InitializeComponent();
        }
    }
}
