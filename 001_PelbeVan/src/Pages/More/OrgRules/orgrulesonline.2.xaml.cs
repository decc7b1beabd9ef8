/*
 * Code-behind for OrgRulesOnline. The constructor only runs InitializeComponent to build the XAML
 * layout and adds no handlers or fields in this class part.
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
    /// Interaction logic for OrgRulesOnline.xaml
    /// </summary>
    public partial class OrgRulesOnline : Page
    {
        public OrgRulesOnline()
        {
            InitializeComponent();
        }
    }
}
