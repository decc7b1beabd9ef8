/*
 * A Wpf.Ui FluentWindow that creates its own AddQuantityInVM, binds it as DataContext and calls
 * its initialize method once when the window is constructed.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models;
using ZendeRix;
using ZendeRix.VM.Stock;
using Wpf.Ui.Controls;

namespace PelbeVan.Items
{
    /// <summary>
    /// Interaction logic for AddQuantityIn.xaml
    /// </summary>
    public partial class AddQuantityIn : FluentWindow
    {
        AddQuantityInVM VM = new AddQuantityInVM();


        public AddQuantityIn()
        {
            InitializeComponent();

            this.DataContext = VM;

            VM.initialize();
        }
    }
}
