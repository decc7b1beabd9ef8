/*
 * Code-behind for a staff register card; its constructor only loads the control's XAML.
 */
using ZendeRix.cs;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCStaffregistercard.xaml
    /// </summary>
    public partial class UCStaffregistercard : UserControl
    {
        public UCStaffregistercard()
        {
            InitializeComponent();
        }
    }
}
