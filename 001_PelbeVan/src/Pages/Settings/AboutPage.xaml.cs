/*
 * Binds a new view model to the page root and loads its referral data once the page loads.
 */
using System.Windows.Controls;

using PelbeVan.ViewModel;

namespace PelbeVan.Pages.Settings
{
	public partial class AboutPage : Page
	{
		public AboutPage()
		{
			InitializeComponent();
			AboutPageVM vm = new AboutPageVM();
			this.Root.DataContext = vm;
			// Runs on each Loaded event, so the load repeats if the page is shown again.
			Loaded += async (_, _) =>
			{
				await vm.LoadReferralAsync(false);
			};
		}
	}
}
