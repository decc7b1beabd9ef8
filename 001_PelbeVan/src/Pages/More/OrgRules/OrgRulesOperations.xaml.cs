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

		// A role ticked here is marked changed, so the save writes its closing rights.
		private void ShiftPwr_Click(object sender, RoutedEventArgs e)
		{
			if ((sender as FrameworkElement)?.DataContext is ZendeRix.Models.UserPowers p) p.changesInShift = true;
		}

		private void DayPwr_Click(object sender, RoutedEventArgs e)
		{
			if ((sender as FrameworkElement)?.DataContext is ZendeRix.Models.UserPowers p) p.changesInDay = true;
		}
	}
}
