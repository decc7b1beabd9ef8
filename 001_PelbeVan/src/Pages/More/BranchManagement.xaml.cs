/*
 * WPF page code-behind that loads its markup and passes each key event it handles, with its
 * sender, to PelbeVanHelper1.NextTab.
 */
using Microsoft.Win32;
using PelbeVan.cs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Pages.More
{
    public partial class BranchManagement : Page
    {
        public BranchManagement()
        {
            // This loads the page's compiled XAML, so the page's controls exist only after it
            // runs.
            InitializeComponent();
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
    }
}
