using System.Windows.Controls;

namespace PelbeVan.UI
{
	/// <summary>
	/// Interaction logic for loading.xaml
	/// </summary>
	public partial class Loading : UserControl
	{
		/// <summary>
		/// Shows only the content defined in the XAML, with no logic behind it.
		/// </summary>
		public Loading()
		{
			this.InitializeComponent();
		}
	}
}
