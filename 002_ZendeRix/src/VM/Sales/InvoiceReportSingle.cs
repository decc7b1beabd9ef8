using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM.Sales;

/// <summary>
/// One invoice (sale, estimate, order or return) of the invoice report, with its item lines.
/// Rows are filled by the report loader and shown, filtered and exported by
/// <see cref="InvoiceReportVM"/>.
/// </summary>
public partial class InvoiceReportSingle : ObservableObject
{
    /// <summary>Serial number in the shown list; rewritten on every rebuild of the list.</summary>
    [ObservableProperty] private int _slno;

    [ObservableProperty] private string _invoiceNo = "";
    [ObservableProperty] private DateTime _invoiceDate;
    /// <summary>Bill time as stored ("14:05" or "2:05 PM").</summary>
    [ObservableProperty] private string _time = "";
    /// <summary>"Invoice", "Return", ... (the invoicetype column).</summary>
    [ObservableProperty] private string _invoiceType = "";
    /// <summary>Source table of the row: sales_items, sales, orders, estimate ...</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCreateDeliveryOrder))]
    private string _table = "";
    /// <summary>Estimate state ("converted" once turned into an invoice) or the bill mode name.</summary>
    [ObservableProperty] private string _mode = "";
    [ObservableProperty] private string _billMode = "";
    [ObservableProperty] private string _billStatus = "";
    [ObservableProperty] private string _customer = "";
    [ObservableProperty] private string _customerId = "";
    [ObservableProperty] private string _agentId = "";
    [ObservableProperty] private string _agentName = "";
    /// <summary>The agent commission stored on the bill row; the shipment's AgentCom wins when set.</summary>
    [ObservableProperty] private double _agentCommission;
    [ObservableProperty] private string _biller = "";
    /// <summary>Closing reference (the Ref column) of the shift/day close that took the bill.</summary>
    [ObservableProperty] private string _referrence = "";
    [ObservableProperty] private string _referrer = "";
    /// <summary>Database the row was read from; empty for the current database.</summary>
    [ObservableProperty] private string _sourceDatabase = "";

    [ObservableProperty] private double _discount;
    [ObservableProperty] private double _taxamd;
    [ObservableProperty] private double _total;
    [ObservableProperty] private double _inoviceTotalAmount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeliveryOrderApplies), nameof(ShowCreateDeliveryOrder), nameof(OrderTypeKey))]
    private InvMoreDetails _invMoreDetails;

    [ObservableProperty] private List<InvoiceItemSingleModel> _invoiceItemList = new();

    public bool IsReturnInvoice => string.Equals(InvoiceType, "Return", StringComparison.OrdinalIgnoreCase);

    /// <summary>POS order type of the bill (Orderx.orderType); empty for a plain table order.</summary>
    public string OrderTypeKey => InvMoreDetails?.Orderx?.orderType ?? "";

    /// <summary>The "Delivery Order" setting covers this bill's shipment class.</summary>
    public bool DeliveryOrderApplies => SettingsModel._PelbevanSet.DeliveryOrderAppliesTo(InvMoreDetails?.Shipmentx);

    /// <summary>
    /// The create-delivery-order action is offered: a sales invoice, delivery orders switched on
    /// and covering the bill, and the user may create them (an unset right allows it).
    /// </summary>
    public bool ShowCreateDeliveryOrder =>
        (Table == "sales_items" || Table == "sales")
        && SettingsModel._PelbevanSet.DeliveryNote
        && PelbevanPref._accessLimit?.sales?.deliveryOrder != false
        && DeliveryOrderApplies;

    /// <summary>Field copy; the item list and more-details objects are shared with this row.</summary>
    public InvoiceReportSingle ShallowCopy() => (InvoiceReportSingle)MemberwiseClone();

    /// <summary>One item line of the invoice, or a group heading in the item summaries.</summary>
    public class InvoiceItemSingleModel
    {
        /// <summary>Invoice the line belongs to; set by the summaries that flatten invoices.</summary>
        public string InvoiceNo { get; set; } = "";
        public string ItemId { get; set; } = "";
        public string ItemName { get; set; } = "";
        public double ItemQty { get; set; }
        /// <summary>Line total including tax.</summary>
        public double GTotal { get; set; }
        /// <summary>Tax percent of the line.</summary>
        public double Tax { get; set; }
        public string Supplier { get; set; } = "";
        public string Category { get; set; } = "";
        /// <summary>True for a heading row (the category name) in the grouped item list.</summary>
        public bool IsGroupHeader { get; set; }
        /// <summary>The line's more details (variant, description ...).</summary>
        public SalesMoreDetails moreDetails { get; set; }
    }

    private InvoiceDeliveryStatus? _delivery;

    /// <summary>The invoice's delivery position, loaded when its card is opened (LoadAsync).</summary>
    [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public InvoiceDeliveryStatus Delivery => _delivery ??= new InvoiceDeliveryStatus(this);
}
