using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Items;

public partial class ItemListCard : UserControl
{
	/// <summary>
	/// The code-behind only loads the XAML; no state is kept here.
	/// </summary>
	public ItemListCard()
	{
		InitializeComponent();

		
	}
}
