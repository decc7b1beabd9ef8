/*
 * Lets the user pick a paper size for print preview and writes that size into the print model the
 * window is bound to. The window binds to PrintDesignModel._PrintList. On load, the combo box is
 * filled from the helper's paper list. Choosing an entry copies that paper's width and height into
 * the model, and the width and height inputs are enabled only for the paper named Custom.
 */
using ZendeRix.Models;
using ZendeRix.cs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace PelbeVan.Utilities
{
    /// <summary>
    /// Interaction logic for PrintPreviewPageSetup.xaml
    /// </summary>
    public partial class PrintPreviewPageSetup : Wpf.Ui.Controls.FluentWindow
    {
        public PrintPreviewPageSetup()
        {
            InitializeComponent();
            // PrintDesignModel._PrintList is reached through the type name, so edits made here
            // land on the same object that other code reads through that member.
            this.DataContext = PrintDesignModel._PrintList;
        }


        #region PageSize Setup


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadPaperToCombobox(cmbPageSize);
        }

        public void LoadPaperToCombobox(ComboBox comboBox)
        {
            var paperExisting = PelbeVanHelper1.PaperSizes();

            foreach (var p in paperExisting)
            {
                ComboBoxItem boxItem = new ComboBoxItem();
                boxItem.Content = p.PaperName;
                // Tag keeps the whole paper object so the selection handler can read its sizes,
                // while Content carries only the display name.
                boxItem.Tag = p;
                comboBox.Items.Add(boxItem);
            }
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            e.Handled = ZendeRixHelper.IsTextNumeric(e.Text);
        }

        private void cmbPageSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox? comboBox = sender as ComboBox;
            if (comboBox.SelectedItem != null)
            {
                PelbeVanPaperSize p = (PelbeVanPaperSize)comboBox.SelectedValue;

                // The sizes are written before the Custom check, so a Custom entry starts from its
                // own stored width and height before the inputs unlock.
                PrintDesignModel._PrintList.PageWidthMM = p.Width;
                PrintDesignModel._PrintList.PageHeightMM = p.Height;

                if (p.PaperName == "Custom")
                {
                    gridTopWidth.IsEnabled = true;
                    gridTopHeight.IsEnabled = true;

                }
                else
                {
                    gridTopWidth.IsEnabled = false;
                    gridTopHeight.IsEnabled = false;
                }
            }
        }

        #endregion

    }
}
