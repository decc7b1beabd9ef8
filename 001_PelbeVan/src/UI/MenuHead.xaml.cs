using System.Windows.Controls;

namespace PelbeVan.UI
{
	/// <summary>
	/// Interaction logic for menuhead.xaml
	/// </summary>
	public partial class MenuHead : UserControl
	{
		/// <summary>
		/// The heading is always shown in upper case; a null he throws here.
		/// </summary>
		public MenuHead(string he)
		{
			this.InitializeComponent();
			this.menuh.Text = he.ToUpper();
		}
	}
}
