/*
 * WPF user control code-behind that does nothing beyond loading its XAML.
 */
#nullable disable

using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
	/// <summary>
	/// Interaction logic for UCinvitemlistSearchCard.xaml
	/// </summary>
	public partial class UCinvitemlistSearchCard : UserControl
	{
		public UCinvitemlistSearchCard()
		{
			// Loads the markup into this instance.
			this.InitializeComponent();
		}
	}
}
