/*
 * Top action bar for an invoice screen whose import-template button opens a template list dialog
 * through the shared MessageBox2 service.
 */
using Microsoft.Win32;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;
using System;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;

namespace PelbeVan.UI.Sales;

public partial class UC_TradingTopActionButtons : UserControl {
	public UC_TradingTopActionButtons() { InitializeComponent(); }
	
	private async void ImportTemplate_Click(object sender, RoutedEventArgs e) {
		// The click does nothing unless the control is bound to an invoice that allows viewing
		// import templates.
		if (DataContext is not InvoiceMainDatas inv || !inv.CanViewImportTemplate) return;
		else await MessageBox2.GetService().CustomDialog(new InvoiceTemplateListDialog(inv));
	}
}
