using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.cs;
using ZendeRix.Models.SalesModel;

namespace PelbeVan.UI.Sales;

public partial class UC_TransporterDetails : UserControl {
	public UC_TransporterDetails() {
		InitializeComponent();
		
	}
	
	/// <summary>
	/// Key handler wired from XAML; focus movement is delegated to PelbeVan.cs.PelbeVanHelper1.NextTab.
	/// </summary>
	private void NextTab(object sender, KeyEventArgs e) => PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
	
}
