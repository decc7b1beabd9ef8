/*
 * Report cell that passes the clicked element to PhotoViewer.ShowFrom to show the photo.
 */
using PelbeVan.UI.Controls;
using System.Windows.Input;
using System.Windows.Controls;

namespace PelbeVan.UI.jobcardReport;

public partial class imgValue : UserControl
{
	public imgValue()
	{
		InitializeComponent();
	}

	private void Photo_Click(object sender, MouseButtonEventArgs e) => PhotoViewer.ShowFrom(sender);
}
