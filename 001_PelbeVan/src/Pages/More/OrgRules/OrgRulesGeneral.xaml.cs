/*
 * Page code-behind that only builds its XAML content; it sets no data context and handles no
 * events.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using ZendeRix.VM.More;

namespace PelbeVan.Pages.More.OrgRules
{
	/// <summary>
	/// Interaction logic for OrgRulesGeneral.xaml
	/// </summary>
	public partial class OrgRulesGeneral : System.Windows.Controls.Page
	{
        public OrgRulesGeneral()
		{
			InitializeComponent();
		}
	}
}
