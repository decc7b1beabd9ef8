/*
 * Displays a SingleChequeModel in a window whose XAML bindings resolve against a ChequeHistoryVM
 * constructed from that same model instance.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using ZendeRix.Models;
using ZendeRix.VM.Finance;

namespace PelbeVan.Finance
{
    /// <summary>
    /// Interaction logic for ChequeHistory.xaml
    /// </summary>
    public partial class ChequeHistory : FluentWindow
    {
        public ChequeHistory(SingleChequeModel obj)
        {
            InitializeComponent();
            DataContext = new ChequeHistoryVM(obj);
        }
    }
}
