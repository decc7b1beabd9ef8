using System.Windows.Controls;

namespace PelbeVan.UI.jobcardReport;

public partial class UC_TechnisionReportCard : UserControl
{
	/// <summary>
	/// Code-behind for the technician report card; it only loads the XAML.
	/// </summary>
	public UC_TechnisionReportCard()
	{
		InitializeComponent();
	}
}
