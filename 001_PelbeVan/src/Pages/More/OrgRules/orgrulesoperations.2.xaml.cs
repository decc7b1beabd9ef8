/*
 * Code-behind for OrgRulesOperations. Its constructor only calls InitializeComponent to build the
 * page's XAML-declared controls.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.VM.SM;

namespace PelbeVan.Pages.More.OrgRules
{
    /// <summary>
    /// Interaction logic for OrgRulesOperations.xaml
    /// </summary>
    public partial class OrgRulesOperations : Page
    {
        public OrgRulesOperations()
        {
            InitializeComponent();
        }
    }
}
