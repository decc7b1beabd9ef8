#nullable disable

using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
	/// <summary>
	/// Interaction logic for UCDayBookGrid.xaml
	/// </summary>
	public partial class UCDayBookGrid : UserControl
	{
		/// <summary>
		/// Builds the named elements declared in the XAML; they are null until this runs.
		/// </summary>
		public UCDayBookGrid()
		{
			this.InitializeComponent();
		}
	}
}
