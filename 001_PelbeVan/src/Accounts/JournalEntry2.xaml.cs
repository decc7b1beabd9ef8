/*
 * A WPF window binds its XAML to a journal-entry view model and sends key events to a shared
 * tab-navigation helper.
 */
using System.Windows;
using System.Windows.Input;
using ZendeRix;
using ZendeRix.VM;
using PelbeVan.cs;

namespace PelbeVan.Accounts {
    public partial class JournalEntry2 : Window {
        JournalEntryVM journalEntryVM = new();

        public JournalEntry2() {
            InitializeComponent();
            // Bindings declared in the XAML resolve against this field's view model instance.
            DataContext = journalEntryVM;
        }

        /// <summary>
        /// Key handler that forwards the sender and event arguments unchanged to the shared helper.
        /// </summary>
        private void NextTab(object sender, KeyEventArgs e) {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
    }
}
