/*
 * Text-entry panel that hands its key events to the shared PelbeVanHelper1.NextTab handler.
 */
using PelbeVan.cs;
using System.Windows.Input;
using System.Windows.Controls;

namespace PelbeVan.UI.jobcard;

public partial class Textboxes : UserControl
{
	public Textboxes()
	{
		InitializeComponent();
		
	}

	private void NextTab(object sender, KeyEventArgs e)
	{
		PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
	}
}
