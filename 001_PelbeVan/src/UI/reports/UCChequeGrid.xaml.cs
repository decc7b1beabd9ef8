#nullable disable

using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
	/// <summary>
	/// Interaction logic for UCChequeGrid.xaml
	/// </summary>
	public partial class UCChequeGrid : UserControl
	{
		/// <summary>
		/// Builds the named elements declared in the XAML; they are null until this runs.
		/// </summary>
		public UCChequeGrid()
		{
			this.InitializeComponent();
		}
	}
}
