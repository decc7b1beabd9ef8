/*
 * Window that binds its own new AccGroupsVM as data context and gives it a callback that closes
 * the window.
 */
using System.Windows;
using Wpf.Ui.Controls;
using ZendeRix.VM.Finance;

namespace PelbeVan.Finance
{
    public partial class Accgroup : FluentWindow
    {
        private AccGroupsVM Vm = new AccGroupsVM();
        public Accgroup()
        {
            InitializeComponent();
            this.DataContext = Vm;
            Vm.AccGroupCloseAction = () => { this.Close(); };
        }
    }
}
