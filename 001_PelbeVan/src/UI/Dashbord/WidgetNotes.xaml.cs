/*
 * Sticky-note tile backed by the settings service. On load the text box is filled with the stored
 * notes, and each time it loses focus its full text is passed back to be saved, so typing alone
 * saves nothing until focus leaves the box.
 */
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
            InitializeComponent();
        }

        /// <summary>The sticky notes saved by the settings service.</summary>
        private async void WidgetNotes_Loaded(object sender, RoutedEventArgs e)
            => NoteTxtbox.Text = await ZendeRix.cs.PelbeVanSettingsHelper2.GetService().ReadStickyNotes();

        private void NoteTxtbox_LostFocus(object sender, RoutedEventArgs e)
            => ZendeRix.cs.PelbeVanSettingsHelper2.GetService().SaveStickyNotes(NoteTxtbox.Text);
    }
}
