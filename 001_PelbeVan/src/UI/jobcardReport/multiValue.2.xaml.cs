using System.Windows;
using System.Windows.Controls;


namespace PelbeVan.UI.jobcardReport;

public partial class multiValue : UserControl
{
	/// <summary>
	/// Builds the multi-value report card from its XAML through InitializeComponent.
	/// </summary>
	public multiValue()
	{
		InitializeComponent();
	}

	private void spnlJCDetails_Loaded(object sender, RoutedEventArgs e)
	{
	}
}
