/*
 * Shows the e-invoice portal's reply as read-only text in a window it builds in code, with no
 * XAML. The reply is either shown as it is or turned into indented JSON.
 */
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;

namespace PelbeVan.cs
{
    /// <summary>
    /// The e-invoice portal's answer for a bill (IRN, acknowledgement, signed QR or the errors),
    /// shown as the portal returned it; OK closes it.
    /// </summary>
    public class EInvoiceNotification : Window
    {
        public EInvoiceNotification(object content)
        {
            Title = "E-invoice";
            Width = 560;
            Height = 420;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // A string reply is shown as it is, null shows an empty box, and any other object is
            // serialised to indented JSON.
            string text = content as string
                ?? (content == null ? "" : JsonConvert.SerializeObject(content, Formatting.Indented));
            // IsDefault and IsCancel are both set, so Enter and Esc each close the window.
            var ok = new Button { Content = "OK", Width = 90, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
            ok.Click += (_, _) => Close();
            var body = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new System.Windows.Media.FontFamily("Consolas")
            };
            var panel = new DockPanel { Margin = new Thickness(12) };
            // The button is added first and docked to the bottom, so the text box, added last,
            // fills the rest of the panel.
            DockPanel.SetDock(ok, Dock.Bottom);
            panel.Children.Add(ok);
            panel.Children.Add(body);
            Content = panel;
        }
    }
}
