/*
 * Code-behind for the single journal report card; it only loads the markup.
 */
using System.Windows.Controls;

namespace PelbeVan.UI.Finance
{
    /// <summary>
    /// Interaction logic for UI_JournalReportsCardSingle.xaml
    /// </summary>
    public partial class UI_JournalReportsCardSingle : UserControl
    {
        public UI_JournalReportsCardSingle()
        {
            InitializeComponent();
        }
    }
}
