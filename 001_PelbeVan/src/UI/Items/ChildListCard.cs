/*
 * Code-behind for the child list card; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace PelbeVan.UI.Items;

public partial class ChildListCard : UserControl
{
	public ChildListCard()
	{
		InitializeComponent();

	}
}
