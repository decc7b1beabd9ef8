/*
 * Code-behind for a user control that only loads its XAML layout and adds no behaviour of its own.
 */
using ZendeRix.VM;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UISlotCheckHist.xaml
    /// </summary>
    public partial class UISlotCheckHist : UserControl
    {
        public UISlotCheckHist()
        {
            InitializeComponent();
            
        }
        
    }
}
