/*
 * Code-behind that only loads the XAML markup for this control.
 */
using System.Windows.Controls;

namespace PelbeVan.UI.reports;

public partial class accDrop : UserControl
{
	public accDrop ()
	{
		InitializeComponent();
	}
}
