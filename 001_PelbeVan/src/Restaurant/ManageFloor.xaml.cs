/*
 * Hosts the floor-management view, using a new ManageFloorVM as its data context, and gives that
 * view model a delegate that closes whichever window contains this control.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Restaurant
{
    public partial class ManageFloor : UserControl
    {
        private ZendeRix.VM.Sales.ManageFloorVM VM = new();
        public ManageFloor()
        {
            InitializeComponent();
            this.DataContext = VM;
            VM.closeFn = () => CloseTheWindow();
        }

        private void CloseTheWindow()
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.Close();
            }
        }

    }
}
