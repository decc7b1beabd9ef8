/*
 * Window that binds to a ShallowCopy of the given InvetoryList, kept in the public _invetorylist
 * field. The save button only closes the window, and any edits stay on that copy.
 */
using System.Windows;
using System.Windows.Controls;

using static ZendeRix.Models.InvetoryModel;

namespace PelbeVan.Inventoryx
{
    public partial class TotalDiscBeTax : Wpf.Ui.Controls.FluentWindow
    {
        public InvetoryList _invetorylist;
        public TotalDiscBeTax(InvetoryList _invetorylistx)
        {
            InitializeComponent();
            _invetorylist = _invetorylistx.ShallowCopy();

            DataContext = _invetorylist;
        }

        private void saveBefTax_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
