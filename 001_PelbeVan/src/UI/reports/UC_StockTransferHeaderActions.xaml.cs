/*
 * Export control for the stock transfer page header. It exposes its embedded UC_ReportExport to
 * code outside the control.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports;

/// <summary>调拨单页：导出按钮（标题左侧）。</summary>
public partial class UC_StockTransferHeaderActions : UserControl
{
    /// <summary>内嵌的导出控件。</summary>
    public UC_ReportExport ReportExportHost => ReportExport;

    public UC_StockTransferHeaderActions()
    {
        InitializeComponent();
    }
}
