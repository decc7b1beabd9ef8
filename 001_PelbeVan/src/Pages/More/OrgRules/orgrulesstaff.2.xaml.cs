/*
 * Code-behind for OrgRulesStaff. Its constructor just calls InitializeComponent to build the
 * XAML-declared page.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.VM.SM;

namespace PelbeVan.Pages.More.OrgRules
{
    /// <summary>
    /// Interaction logic for OrgRulesStaff.xaml
    /// </summary>
    public partial class OrgRulesStaff : Page
    {
        public OrgRulesStaff()
        {
            InitializeComponent();
        }
    }
}
