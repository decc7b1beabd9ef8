using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.More.OrgRules
{
	/// <summary>
	/// Interaction logic for OrgRulesPOS.xaml
	/// </summary>
	public partial class OrgRulesPOS : System.Windows.Controls.Page
	{
        /// <summary>
        /// Only loads the XAML; no view model is created here.
        /// </summary>
        public OrgRulesPOS()
		{
			InitializeComponent();
		}
    }
}
