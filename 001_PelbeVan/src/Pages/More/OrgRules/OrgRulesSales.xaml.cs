using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.More.OrgRules
{
	/// <summary>
	/// Interaction logic for OrgRulesSales.xaml
	/// </summary>
	public partial class OrgRulesSales : System.Windows.Controls.Page
	{
		/// <summary>
		/// Only builds the XAML; this code-behind assigns no DataContext.
		/// </summary>
		public OrgRulesSales()
		{
			InitializeComponent();
		}
    }
}
