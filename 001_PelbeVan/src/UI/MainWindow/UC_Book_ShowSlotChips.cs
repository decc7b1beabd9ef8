/*
 * Holds the slot-chip display control, which has only its generated initialisation.
 */
using ZendeRix;
using System.Windows.Controls;

namespace PelbeVan.UI.MainWindow
{
    public partial class UC_Book_ShowSlotChips : UserControl
    {
        public UC_Book_ShowSlotChips()
        {
            InitializeComponent();
        }
    }
}
