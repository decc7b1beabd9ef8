using System.Windows.Controls;

namespace PelbeVan.UI.jobcardReport;

public partial class UCJobSearGrid : UserControl
{
	/// <summary>
	/// Code-behind for the job search grid; it only loads its XAML.
	/// </summary>
	public UCJobSearGrid()
	{
		InitializeComponent();
	}
}
