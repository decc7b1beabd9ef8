/*
 * Code-behind for the grouped journal report card; it only loads the markup.
 */
using System.Windows.Controls;

namespace PelbeVan.UI.Finance
{
    /// <summary>
    /// Interaction logic for UI_JournalReportsCardGrouped.xaml
    /// </summary>
    public partial class UI_JournalReportsCardGrouped : UserControl
    {
        public UI_JournalReportsCardGrouped()
        {
            InitializeComponent();
        }

    }
}
