/*
 * Code-behind for OrgRulesSystem. The constructor only runs InitializeComponent to create the
 * page's XAML controls and defines no handlers or state here.
 */
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.VM.SM;
using PelbeVan.Class.Print;
using System.Windows;
using PelbeVan.Class.Tools;
using Wpf.Ui.Controls;

namespace PelbeVan.Pages.More.OrgRules
{
    /// <summary>
    /// Interaction logic for OrgRulesSystem.xaml
    /// </summary>
    public partial class OrgRulesSystem : Page
    {
        public OrgRulesSystem()
        {
            InitializeComponent();
        }
    }
}
