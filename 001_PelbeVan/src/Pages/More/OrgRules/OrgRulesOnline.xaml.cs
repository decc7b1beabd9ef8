using System.Windows;
using System.Windows.Controls;


namespace PelbeVan.Pages.More.OrgRules
{
	/// <summary>
	/// Interaction logic for OrgRulesOnline.xaml
	/// </summary>
	public partial class OrgRulesOnline : System.Windows.Controls.Page
	{
        /// <summary>
        /// Only loads the XAML; no DataContext is assigned here.
        /// </summary>
        public OrgRulesOnline()
		{
			InitializeComponent();
		}

    }
}
