/*
 * Opens an attribute editor window whose AttributeViewVM is built from the optional id, empty by
 * default; the view model's Saved callback and the Close button both close the window.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Crm;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.CRM
{
    /// <summary>
    /// Interaction logic for AttributeView.xaml
    /// </summary>
    public partial class AttributeView : Wpf.Ui.Controls.FluentWindow
    {
        public AttributeView(string id = "")
        {
            DataContext = new AttributeViewVM(id);
            InitializeComponent();
            ((AttributeViewVM)DataContext).Saved = Close;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
