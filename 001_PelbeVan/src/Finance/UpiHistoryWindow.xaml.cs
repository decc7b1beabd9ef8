/*
 * Shows the UPI history for an entry number and receipt amount, which defaults to 0.00; the VM
 * closes the window through the CloseAction delegate it is given.
 */
using Wpf.Ui.Controls;
using System.Windows;
using ZendeRix.VM.Finance;
using System;

namespace PelbeVan.Finance
{
    /// <summary>
    /// Interaction logic for UpiHistoryWindow.xaml
    /// </summary>
    public partial class UpiHistoryWindow : FluentWindow
    {
        public UpiHistoryWindow(string entryNo, double receiptAmount = 0.00)
        {
            var vm = new UpiHistoryVM(entryNo, receiptAmount);
            DataContext = vm;

            vm.CloseAction = new Action(this.Close);
            
            InitializeComponent();
        }
    }
}
