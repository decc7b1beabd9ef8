using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.cs
{
    // ════════════════════════════════════════════════════════════════════════
    // Delivery orders — data (the implementation is PelbeVanDeliveryOrders)
    // ════════════════════════════════════════════════════════════════════════

    /// <summary>The states a delivery order moves through, and which moves are allowed.</summary>
    public static class DeliveryStatus
    {
        public const string Pending = "Pending";
        public const string Dispatched = "Dispatched";
        public const string Delivered = "Delivered";
        public const string Cancelled = "Cancelled";

        public static readonly IReadOnlyList<string> All = new[] { Pending, Dispatched, Delivered, Cancelled };

        /// <summary>
        /// Forward only: Pending may go to Dispatched, Delivered or Cancelled; Dispatched to
        /// Delivered or Cancelled. Delivered and Cancelled are final.
        /// </summary>
        public static bool CanMove(string from, string to) => from switch
        {
            Pending => to is Dispatched or Delivered or Cancelled,
            Dispatched => to is Delivered or Cancelled,
            _ => false,
        };
    }

    /// <summary>Document settings (pelbevan_pref row of PelbeVanDeliveryOrders.SettingsMode).</summary>
    public class DeliveryOrderSettings
    {
        /// <summary>Template stem used when prices are hidden.</summary>
        public string PrintTemplate { get; set; } = "DeliveryOrder";
        /// <summary>Template stem used when prices are shown.</summary>
        public string PrintTemplateWithPrices { get; set; } = "DeliveryOrder_Prices";
        /// <summary>Printer to send to; empty opens the PDF instead.</summary>
        public string Printer { get; set; } = "";
        public bool HidePricesOnPrint { get; set; }
        /// <summary>Terms printed at the foot of the order.</summary>
        public string Terms { get; set; } = "";
        /// <summary>A delivery order marked Delivered must name who received the goods.</summary>
        public bool RequireReceiverOnDelivered { get; set; }
    }

    /// <summary>
    /// The organisation's numbering for delivery orders (OrgRules invNoF): prefix, suffix, the
    /// minimum number of digits, and how the branch is joined (GpSep between, GpPos where).
    /// </summary>
    public sealed record DeliveryNumberFormat(string Prefix, string Suffix, int MinDigits, string GpSep, string GpPos);

    /// <summary>A status change of a delivery order, kept in its moredetails History.</summary>
    public class DeliveryStatusEvent
    {
        public string Status { get; set; } = "";
        public DateTime At { get; set; }
        public string By { get; set; } = "";
        public string Note { get; set; } = "";
    }

    /// <summary>One invoice or sales-order line that can be delivered.</summary>
    public class DeliverableLine
    {
        /// <summary>Item id + "#" + its occurrence on the document (PelbeVanDeliveryOrders.NextLineKey).</summary>
        public string LineKey { get; set; } = "";
        /// <summary>The id of the sales row.</summary>
        public long RowId { get; set; }
        public string ItemId { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string Unit { get; set; } = "";
        public double InvoicedQty { get; set; }
        public double DeliveredQty { get; set; }
        public double Rate { get; set; }
        /// <summary>Sales order only: delivered quantity already billed on a live invoice.</summary>
        public double BilledQty { get; set; }
        /// <summary>Sales order only: delivered quantity not billed yet.</summary>
        public double UnbilledDeliveredQty { get; set; }

        public double PendingQty => Math.Max(0, Math.Round(InvoicedQty - DeliveredQty, 4));
        /// <summary>Sales order only: what is still to be billed of the line.</summary>
        public double ToBillQty => Math.Max(0, Math.Round(InvoicedQty - BilledQty, 4));
    }

    /// <summary>An invoice or sales order with its delivery position.</summary>
    public class InvoiceDeliveryInfo
    {
        public string InvoiceNo { get; set; } = "";
        /// <summary>'sales_items' for invoices, 'orders' for sales orders.</summary>
        public string SourceTable { get; set; } = "";
        public DateTime? InvoiceDate { get; set; }
        public string InvoiceType { get; set; } = "";
        public string CusId { get; set; } = "";
        public string CusName { get; set; } = "";
        public string CusPhone { get; set; } = "";
        public string CusAddress { get; set; } = "";
        public string CusGstin { get; set; } = "";
        public double InvoiceTotal { get; set; }
        public double InvoicedQty { get; set; }
        public double DeliveredQty { get; set; }
        /// <summary>A sales order already converted to an invoice.</summary>
        public bool OrderConverted { get; set; }
        public List<DeliverableLine> Lines { get; set; } = new();
        public List<DeliveryOrder> Deliveries { get; set; } = new();
        public int DeliveryCount { get; set; }
        public string LastDoNo { get; set; } = "";
        /// <summary>Sales order only: its delivery orders not billed yet.</summary>
        public List<string> UnbilledDoNos { get; set; } = new();
        /// <summary>Sales order only: the live invoices its deliveries were billed on.</summary>
        public List<string> BilledInvoices { get; set; } = new();

        public bool IsSalesOrder => SourceTable == PelbeVanDeliveryOrders.OrdersTable;
        public string SourceLabel => IsSalesOrder ? "Sales order" : "Invoice";
        public double PendingQty => Math.Max(0, Math.Round(InvoicedQty - DeliveredQty, 4));
        public double ToBillQty => Math.Round(Lines.Sum(l => l.ToBillQty), 4);
        public double PercentDelivered => InvoicedQty <= 0 ? 0 : Math.Min(100, DeliveredQty * 100 / InvoicedQty);
        /// <summary>"Delivered" when nothing is pending, "Not Delivered" when nothing was
        /// delivered yet, otherwise "Partially Delivered" (the states the worklist filters on).</summary>
        public string State => PendingQty <= 0 ? "Delivered" : DeliveredQty <= 0 ? "Not Delivered" : "Partially Delivered";
    }

    /// <summary>One line of a delivery order.</summary>
    public class DeliveryOrderLine
    {
        public string LineKey { get; set; } = "";
        public string ItemId { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string Unit { get; set; } = "";
        public double InvoicedQty { get; set; }
        /// <summary>Delivered on this order.</summary>
        public double Qty { get; set; }
        public double Rate { get; set; }
        public double Amount { get; set; }
        /// <summary>Delivered of the line by earlier live orders of the same document.</summary>
        public double PreviouslyDelivered { get; set; }

        public double BalanceAfter => Math.Max(0, Math.Round(InvoicedQty - PreviouslyDelivered - Qty, 4));
    }

    /// <summary>A delivery order (`delivery_order` row) with its lines and status history.</summary>
    public class DeliveryOrder
    {
        public long Id { get; set; }
        public string DoNo { get; set; } = "";
        public string Series { get; set; } = "";
        public DateTime DoDate { get; set; }
        public string SourceTable { get; set; } = "";
        public string InvoiceNo { get; set; } = "";
        public DateTime? InvoiceDate { get; set; }
        public string CusId { get; set; } = "";
        public string CusName { get; set; } = "";
        public string CusPhone { get; set; } = "";
        public string ShipTo { get; set; } = "";
        public string VehicleNo { get; set; } = "";
        public string DriverName { get; set; } = "";
        public string DriverPhone { get; set; } = "";
        public string Transporter { get; set; } = "";
        public string LrNo { get; set; } = "";
        public string EwayBillNo { get; set; } = "";
        public string ReceiverName { get; set; } = "";
        public string ReceiverPhone { get; set; } = "";
        public string Notes { get; set; } = "";
        public string Status { get; set; } = DeliveryStatus.Pending;
        public double TotalQty { get; set; }
        public double TotalAmount { get; set; }
        /// <summary>Nothing of the document was left to deliver after this order.</summary>
        public bool IsFinal { get; set; }
        public DateTime? DispatchedAt { get; set; }
        public DateTime? DeliveredAt { get; set; }
        public DateTime? CancelledAt { get; set; }
        public string CancelReason { get; set; } = "";
        public string CreatedBy { get; set; } = "";
        public DateTime? CreatedAt { get; set; }
        /// <summary>Sales order deliveries: the invoice they were billed on.</summary>
        public string BilledInvoice { get; set; } = "";
        public List<DeliveryOrderLine> Lines { get; set; } = new();
        public List<DeliveryStatusEvent> History { get; set; } = new();

        public bool IsFromSalesOrder => SourceTable == PelbeVanDeliveryOrders.OrdersTable;
        public string SourceLabel => IsFromSalesOrder ? "Sales order" : "Invoice";
        public double DeliveredQty => Math.Round(Lines.Sum(l => l.Qty), 4);
    }

    /// <summary>What <see cref="PelbeVanDeliveryOrders.ListAsync"/> lists.</summary>
    public class DeliveryOrderListFilter
    {
        /// <summary>Orders of one invoice/sales order (ignores the other filters but Limit).</summary>
        public string InvoiceNo { get; set; } = "";
        public string SourceTable { get; set; } = "";
        /// <summary>Sales-order deliveries billed on this invoice.</summary>
        public string BilledInvoice { get; set; } = "";
        public bool IncludeSalesOrders { get; set; } = true;
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        /// <summary>A status, or empty / "All" for every status.</summary>
        public string Status { get; set; } = "";
        public string Search { get; set; } = "";
        public string CusId { get; set; } = "";
        /// <summary>Invoice type (B2B, B2C, Export ...), or empty for every type.</summary>
        public string Type { get; set; } = "";
        public int Limit { get; set; } = 500;
    }

    /// <summary>A quantity to deliver of one line.</summary>
    public class DeliveryLineRequest
    {
        public string LineKey { get; set; } = "";
        public double Qty { get; set; }
    }

    /// <summary>A new delivery order, or the editable details of an existing one.</summary>
    public class CreateDeliveryOrderRequest
    {
        public string InvoiceNo { get; set; } = "";
        public string SourceTable { get; set; } = "";
        /// <summary>Date of the order; its time of day is taken from now when it has none.</summary>
        public DateTime? DoDate { get; set; }
        /// <summary>Deliver everything still pending instead of <see cref="Lines"/>.</summary>
        public bool DeliverAllPending { get; set; }
        public List<DeliveryLineRequest> Lines { get; set; } = new();
        public string ShipTo { get; set; } = "";
        public string VehicleNo { get; set; } = "";
        public string DriverName { get; set; } = "";
        public string DriverPhone { get; set; } = "";
        public string Transporter { get; set; } = "";
        public string LrNo { get; set; } = "";
        public string EwayBillNo { get; set; } = "";
        public string ReceiverName { get; set; } = "";
        public string ReceiverPhone { get; set; } = "";
        public string Notes { get; set; } = "";
        public string Status { get; set; } = DeliveryStatus.Pending;
    }

    /// <summary>The outcome of a delivery order write: the value, or why it failed.</summary>
    public sealed class DeliveryResult<T>
    {
        public bool Ok { get; private init; }
        public T? Value { get; private init; }
        public string Error { get; private init; } = "";

        public static DeliveryResult<T> Success(T value) => new() { Ok = true, Value = value };
        public static DeliveryResult<T> Fail(string error) => new() { Ok = false, Error = error ?? "" };
    }

    /// <summary>How to print a delivery order.</summary>
    public class DeliveryPrintRequest
    {
        /// <summary>Template stem; empty takes the built-in one.</summary>
        public string Template { get; set; } = "";
        public bool WithPrices { get; set; }
        /// <summary>One copy per label ("Original for consignee" ...); null prints one unlabelled copy.</summary>
        public string[]? CopyLabels { get; set; }
        public string Terms { get; set; } = "";
        /// <summary>How the tax number is labelled (GSTIN, TRN, Tax No).</summary>
        public string TaxLabel { get; set; } = "";
    }

    /// <summary>The rendered order: the PDF (null when nothing was drawn), the template used and its JSON.</summary>
    public sealed record DeliveryPrintResult(byte[]? Pdf, string Template, bool BuiltIn, string TemplateJson);

    /// <summary>The issuing company as printed on delivery and transport documents.</summary>
    public sealed class DeliveryPrintCompany
    {
        public string Name { get; init; } = "";
        public IReadOnlyList<string> AddressLines { get; init; } = Array.Empty<string>();
        public string Phone { get; init; } = "";
        public string Email { get; init; } = "";
        public string TaxId { get; init; } = "";

        /// <summary>From the shop settings: name, the address lines that are set, mobile, e-mail and TIN.</summary>
        public static DeliveryPrintCompany FromSettings(Models.SettingsModel.MSet? set)
        {
            if (set == null) return new DeliveryPrintCompany();
            return new DeliveryPrintCompany
            {
                Name = (set.ShopName ?? "").Trim(),
                AddressLines = new[] { set.address2, set.address3 }
                    .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList(),
                Phone = (set.Mobile ?? "").Trim(),
                Email = (set.Email ?? "").Trim(),
                TaxId = (set.TIN ?? "").Trim(),
            };
        }
    }
}
