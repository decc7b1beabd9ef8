using System.Windows.Controls;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Interaction logic for UC_JournalEntry.xaml
    /// </summary>
    public partial class UC_JournalEntry : UserControl
    {
        /// <summary>
        /// Placeholder panel with an empty layout and no logic.
        /// </summary>
        public UC_JournalEntry()
        {
            InitializeComponent();
        }
    }
}
