/*
 * Code-behind for a WPF user control that hands its key-press and text-input events to shared
 * helper methods in PelbeVanHelper1, while its focus handler works directly on the text box that
 * raised the event.
 */
using PelbeVan.cs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.Items
{

    /// <summary>
    /// Interaction logic for UC_CreateCodeAdv.xaml
    /// </summary>
    public partial class UC_CreateCodeAdv : UserControl
    {
        #region Constructor
        public UC_CreateCodeAdv()
        {
            InitializeComponent();
        }
        #endregion

        #region Events

        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        /// <summary>
        /// The caret is placed at the end of the text and then the whole text is selected, so
        /// typing after focus replaces the current value.
        /// </summary>
        private void txt_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
            (sender as TextBox).SelectAll();
        }
        #endregion

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
        }
    }
}
