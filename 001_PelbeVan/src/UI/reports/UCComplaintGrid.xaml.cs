#nullable disable

using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
	/// <summary>
	/// Interaction logic for UCComplaintGrid.xaml
	/// </summary>
	public partial class UCComplaintGrid : UserControl
	{
		/// <summary>
		/// Builds the named elements declared in the XAML; they are null until this runs.
		/// </summary>
		public UCComplaintGrid()
		{
			this.InitializeComponent();
		}
	}
}
