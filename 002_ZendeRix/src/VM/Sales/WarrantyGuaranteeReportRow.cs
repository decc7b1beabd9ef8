using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace ZendeRix.VM.Sales;

/// <summary>
/// One sold item line with its warranty and guarantee end dates and the remark kept on the line.
/// </summary>
public partial class WarrantyGuaranteeReportRow : ObservableObject
{
    /// <summary>Id of the sales_items row; the remark is saved against it.</summary>
    public int SalesLineId { get; set; }
    public string ItemUid { get; set; } = "";
    public string SaleDate { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public double Price { get; set; }
    public string VariantCode { get; set; } = "";
    public string VariantName { get; set; } = "";

    public DateTime? WarrantyDate { get; set; }
    public DateTime? GuaranteeDate { get; set; }

    /// <summary>Days to the end date: 0 on the day, negative once expired, null without a date.</summary>
    public int? WarrantyDaysLeft { get; set; }
    public int? GuaranteeDaysLeft { get; set; }

    /// <summary>Edited in the grid and saved with the save-remark command.</summary>
    [ObservableProperty] private string _remark = "";
}
