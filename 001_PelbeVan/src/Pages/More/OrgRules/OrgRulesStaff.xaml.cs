/*
 * Page code-behind that only calls InitializeComponent; it sets no data context and defines no
 * handlers of its own.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.VM.Hrm;
using ZendeRix.VM.More;

namespace PelbeVan.Pages.More.OrgRules
{
	/// <summary>
	/// Interaction logic for OrgRulesStaff.xaml
	/// </summary>
	public partial class OrgRulesStaff : System.Windows.Controls.Page
	{
		public OrgRulesStaff()
		{
			InitializeComponent();
		}

    }
}
