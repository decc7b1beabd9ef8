using System.Windows;
using ZendeRix.VM.More;

namespace PelbeVan.Pages.More.OrgRules
{
	/// <summary>
	/// Interaction logic for OrgRulesOperations.xaml
	/// </summary>
	public partial class OrgRulesOperations : System.Windows.Controls.Page
	{
		/// <summary>
		/// Only builds the XAML tree; this code-behind sets no DataContext.
		/// </summary>
		public OrgRulesOperations()
		{
			InitializeComponent();
		}
	}
}
