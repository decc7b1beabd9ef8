/*
 * Shows the shared runtime data held in PelbevanPref._runtime.
 */
using ZendeRix.Models;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for UC_ExpiryNotify.xaml
    /// </summary>
    public partial class UC_ExpiryNotify : UserControl
    {
        public UC_ExpiryNotify()
        {
            InitializeComponent();
            // Markup bindings resolve against this one shared object, not a per-control copy.
            DataContext = PelbevanPref._runtime;
        }
    }
}
