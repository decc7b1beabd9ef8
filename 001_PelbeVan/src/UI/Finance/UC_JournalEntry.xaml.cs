using System.Windows.Controls;

namespace PelbeVan.UI.Finance
{
    /// <summary>
    /// Interaction logic for UC_JournalEntry.xaml
    /// </summary>
    public partial class UC_JournalEntry : UserControl
    {
        /// <summary>
        /// Markup-only control. The constructor just loads its XAML.
        /// </summary>
        public UC_JournalEntry()
        {
            InitializeComponent();
        }
    }
}
