/*
 * WPF user control code-behind that loads its XAML layout when the control is constructed.
 */
#nullable disable

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.reports
{
	/// <summary>
	/// Interaction logic for UCItemhistory.xaml
	/// </summary>
	public partial class UCItemhistory : UserControl
	{
		public UCItemhistory()
		{
			// Also hooks up event handlers the markup names.
			this.InitializeComponent();
		}

		private void Card_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{

		}
	}
}
