/*
 * Agent search card view; its constructor only loads the XAML-defined content.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports;
using ZendeRix.Models.SalesModel;

public partial class UCAgentSearchCard : UserControl
{
	public UCAgentSearchCard ()
	{
		InitializeComponent();
	}
}
