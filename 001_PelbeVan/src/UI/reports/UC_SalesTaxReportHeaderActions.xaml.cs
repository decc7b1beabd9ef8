/*
 * Header-area export control for the sales tax report; its constructor only loads XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports;

/// <summary>税率报表：标题区导出按钮。</summary>
public partial class UC_SalesTaxReportHeaderActions : UserControl
{
    public UC_SalesTaxReportHeaderActions()
    {
        InitializeComponent();
    }
}
