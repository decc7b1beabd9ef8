/*
 * Code-behind for a bulk WhatsApp page backed by BulkWatsappVM. The constructor gives the view
 * model delegates to focus the mobile-number box and to switch the send button off and on, so the
 * view model drives them without touching controls. A browse handler stores a chosen PNG or JPG
 * path as the promo image. Two handlers keep the manual number boxes digits-only, both for typed
 * text and for pasted text.
 */
using PelbeVan.cs;
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace PelbeVan.Pages.More
{
    public partial class BulkWA : Page
    {
		   public BulkWA()
        {
            // The view model is created before InitializeComponent so XAML bindings find it at
            // once; the casts below rely on it still being the DataContext.
            DataContext = new ZendeRix.VM.BulkWatsappVM();
            InitializeComponent();
            (DataContext as ZendeRix.VM.BulkWatsappVM).smsmobnosFocus = new Action(() =>
            {
                this.smsmobnos.Focus();
            });

            (DataContext as ZendeRix.VM.BulkWatsappVM).sendBtnEnable = new Action(() =>
            {
                this.button7.IsEnabled = false;
            });
            (DataContext as ZendeRix.VM.BulkWatsappVM).sendBtnEnableT = new Action(() =>
            {
                this.button7.IsEnabled = true;
            });
        }
        private void btnWABrowse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Select Image",
                    Filter = "Image Files|*.png;*.jpg;*.jpeg|PNG Files (*.png)|*.png|JPG Files (*.jpg)|*.jpg"
                };

                // On cancel nothing changes and the previous PromoImagePath stays.
                if (dlg.ShowDialog() == true)
                {
                    (DataContext as ZendeRix.VM.BulkWatsappVM).PromoImagePath = dlg.FileName;
                }
            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowE(ex.ToString(), "BulkWA: Browse Image");
            }
        }

        // Allow only numeric characters in manual number boxes

        private void NumbersOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Allow only if input consists of digits
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
        }

        /// <summary>
        /// Paste has to be checked apart from typing, because PreviewTextInput does not see pasted
        /// text.
        /// </summary>
        private void NumbersOnly_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string text = (string)e.DataObject.GetData(typeof(string));
                // The pattern needs at least one digit and nothing else, so an empty string, "98
                // 76" or "+91" is rejected as a whole.
                if (!Regex.IsMatch(text, "^[0-9]+$"))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                // Clipboard data with no string form, such as an image, is always refused.
                e.CancelCommand();
            }
        }

    }
}
