/*
 * Declares plain, behavior-free row and detail classes that carry flattened data for inventory,
 * expenses, payments, journals, production, stock transfers, account groups, staff and item lists.
 * Almost every property is init-only, so rows are filled once through object initializers. Most
 * string properties default to an empty string and nested objects to a new instance, so a row
 * built without them still avoids nulls. Strings without an initializer stay null unless set, and
 * numeric and bool properties fall back to 0 and false. Unlike the entity classes, none carry
 * mapping attributes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml.Wordprocessing;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;


namespace ZendeRix.Models.Sealed
{
    /// <summary>
    /// Unset strings here are empty and unset charges or discounts are 0, never null.
    /// </summary>
    public sealed class SalesMainMoreDetailsOrderx
    {
        public string BookingDetailstxt { get; init; } = string.Empty;
        public double PackingCharge { get; init; }
        public double TotalDiscount { get; init; }
        public string cost_center { get; init; } = string.Empty;
    }

    /// <summary>
    /// Every property is a value type, so an unset shipment detail reads as 0 or false.
    /// </summary>
    public sealed class SalesMainMoreDetailsShipmentx
    {
        public double ShipmentCharge { get; init; }
        public double cardFeeAmt { get; init; }
        public double roundoff { get; init; }
        public bool RCM { get; init; }
    }

    public sealed class InventoryFlatRow
    {
        public DateTime Date { get; init; }
        public string SupplierId { get; init; } = "";
        public string InvNo { get; init; } = "";
        public string Mode { get; init; } = "";
        public string Ref { get; init; } = "";
        public string BillNo { get; init; } = "";
        public string Supplier { get; init; } = "";
        public string UID { get; init; } = "";
        public double ItemBuyingPrice { get; init; }
        public double Qty { get; init; }
        public double FreeQty { get; init; }
        public double ItemDiscount { get; init; }
        public double Tax { get; init; }
        public bool IsInterState { get; init; }
        public double Cess { get; init; }
        /// <summary>
        /// new() gives each row its own ItemVariant and MainMoreDetails, so rows never share one
        /// nested object.
        /// </summary>
        public Models.InvetoryModel.ItemVariant VariantMore { get; init; } = new();
        public double UOMConvertFree { get; init; }
        public double UOMConvertMain { get; init; }
        public MainMoreDetails purchase_main_more { get; init; } = new();
        /// <summary>
        /// Loc and Loc_id use set, not init, so they are the only properties in this file that can
        /// be changed after a row is built.
        /// </summary>
        public string Loc { get; set; } = "";
        public string Loc_id { get; set; } = "";
        /// <summary>
        /// Date is required-style non-nullable, while CreatedAt is nullable and may be absent.
        /// </summary>
        public DateTime? CreatedAt { get; init; }
    }

    public sealed class ExpenseFlatRow
    {
        public DateTime Date { get; init; }
        public string FromAcc { get; init; } = "";
        public string ToAcc { get; init; } = "";
        public double Amount { get; init; }
        public string Expense { get; init; } = "";
        public string Narration { get; init; } = "";
        public string Centres { get; init; } = "";
        /// <summary>
        /// ExpId has no initializer, so it stays null unless set, unlike the empty-string defaults
        /// around it.
        /// </summary>
        public string ExpId { get; init; }
        public bool IsCreditNote { get; init; }
        public bool IsSchemaCreditNote { get; init; }
        public DateTime? CreatedAt { get; init; }
    }

    public sealed class CreditInvoiceRow
    {
        public bool Chk { get; init; }
        public string InvoiceNo { get; init; } = "";
        public string BillNo { get; init; } = "";
        /// <summary>
        /// Date is a string in this row, not a DateTime, so it is shown as given and not compared
        /// as a date.
        /// </summary>
        public string Date { get; init; } = "";
        public double GTotal { get; init; }
    }

    public sealed class PaymentModel
    {
        public int Id { get; init; }
        public DateTime Date { get; init; }
        public string PaymentTO { get; init; } = string.Empty;
        /// <summary>
        /// VoucherNO has no initializer and stays null when not set.
        /// </summary>
        public string VoucherNO { get; init; }
        public string paymentAccount { get; init; } = string.Empty;
        public string Narration { get; init; } = string.Empty;
        public string AC { get; init; } = string.Empty;
        public string PaymentMethod { get; init; } = string.Empty;
        public double Amount { get; init; }
        public string AgentName { get; init; } = string.Empty;
        public string Reference { get; init; } = string.Empty;
    }

    public sealed class JournalFlatRow
    {
        public DateTime Date { get; init; }
        public string Particuler { get; init; } = "";
        public string Narration { get; init; } = "";
        public string ParticulerId { get; init; } = "";
        /// <summary>
        /// Debit and Credit are separate fields, both 0 by default, so a row with only a debit
        /// leaves Credit at 0.
        /// </summary>
        public double Debit { get; init; }
        public double Credit { get; init; }
        public string Centres { get; init; } = "";
        /// <summary>
        /// JVNo has no initializer and stays null when not set.
        /// </summary>
        public string JVNo { get; init; }
        public DateTime? CreatedAt { get; init; }
    }

    public sealed class PreProductionFlatRow
    {
        public DateTime Date { get; init; }
        public double QuantityPre { get; init; }
        public string ItemIDPre { get; init; } = "";
        /// <summary>
        /// PreProd has no initializer, so the list is null until assigned and must be checked
        /// before iterating.
        /// </summary>
        public List<LargeQueryModel.TBProductionList.TBProduction.TBPreproduction> PreProd { get; init; }
    }

    public sealed class StockTransferFlatRow
    {
        public string TransferId { get; init; } = "";
        public DateTime TransferDate { get; init; }
        public string UID { get; init; } = "";
        public double Quantity { get; init; }
        public double BP { get; init; }
        public double TX { get; init; }
        /// <summary>
        /// InOut is free text; nothing in this class limits its values.
        /// </summary>
        public string InOut { get; init; } = "";
        public string LocId { get; init; } = "";
        public string Location { get; init; } = "";
        public string LocRef { get; init; } = "";
        public DateTime? CreatedAt { get; init; }
    }

    public sealed class AccountGroupModel
    {
        /// <summary>
        /// Id and Gid are non-nullable here, so a missing source value becomes 0, unlike the int?
        /// fields in Accgroups.
        /// </summary>
        public int Id { get; init; }
        public int Gid { get; init; }
        public string Group { get; init; } = "";
        public string SubGroup { get; init; } = "";
        public string Description { get; init; } = "";
        /// <summary>
        /// MainHead has no initializer and stays null when not set.
        /// </summary>
        public string MainHead { get; init; }
    }

    public sealed class VirtualAccountsFlatRow
    {
        public string Id { get; init; } = "";
        public string Particular { get; init; } = "";
        public double OpeningAmt { get; init; }
        public DateTime Date { get; init; }
    }

    /// <summary>
    /// HrmClasses is not sealed and only groups nested row types, which are reached as
    /// HrmClasses.ShiftMasterRow and so on.
    /// </summary>
    public class HrmClasses
    {
        /// <summary>
        /// All properties here have no initializer, so they stay null unless set; TotalAmount is a
        /// string, not a number.
        /// </summary>
        public sealed class StaffBillListModel
        {
            public DateTime? Date { get; init; }
            public string InvNo { get; init; }
            public string Slno { get; init; }
            public string BillerPoint { get; init; }
            public string TotalAmount { get; init; }
        }

        public sealed class ShiftMasterRow
        {
            public int Id { get; init; }
            public string Name { get; init; } = "";
            public TimeSpan StartTime { get; init; }
            public TimeSpan EndTime { get; init; }
            public int BreakMinutes { get; init; }
            /// <summary>
            /// WorkDays defaults to the five weekdays as one comma-separated string, e.g.
            /// "Mon,Tue,Wed,Thu,Fri", and Status defaults to "Active".
            /// </summary>
            public string WorkDays { get; init; } = "Mon,Tue,Wed,Thu,Fri";
            /// <summary>
            /// IsOvernight is stored separately from StartTime and EndTime, which are TimeSpan
            /// values and carry no date.
            /// </summary>
            public bool IsOvernight { get; init; }
            public string Status { get; init; } = "Active";
        }

        public sealed class WageConfigRow
        {
            public int Id { get; init; }
            public string StaffId { get; init; }
            /// <summary>
            /// WageType defaults to "Monthly"; EffectiveTo is nullable, so a null end leaves the
            /// configuration open-ended, while an unset EffectiveFrom reads as DateTime.MinValue.
            /// </summary>
            public string WageType { get; init; } = "Monthly";
            public double Rate { get; init; }
            public double OvertimeRate { get; init; }
            public double OvertimeMultiplier { get; init; }
            public DateTime EffectiveFrom { get; init; }
            public DateTime? EffectiveTo { get; init; }
        }

        public sealed class AttendanceSummaryRow
        {
            public string StaffId { get; init; } = "";
            public string StaffName { get; init; } = "";
            /// <summary>
            /// TotalDays is an int, but present and absent days are doubles and can hold fractional
            /// values such as 0.5.
            /// </summary>
            public int TotalDays { get; init; }
            public double PresentDays { get; init; }
            public double AbsentDays { get; init; }
            public double TotalWorkHours { get; init; }
            public double OvertimeHours { get; init; }
            public double LateMinutes { get; init; }
        }
    }

    public sealed class ItemSearchRow
    {
        public string UID { get; init; } = "";
        public string Name { get; init; } = "";
        public string Department { get; init; } = "";
        public string Category { get; init; } = "";
        public string Subcategory { get; init; } = "";
        public string Company { get; init; } = "";
        public string Brand { get; init; } = "";
        public string Supplier { get; init; } = "";
        /// <summary>
        /// The prices are nullable, so a missing price is null rather than 0.
        /// </summary>
        public double? BuyingPrice { get; init; }
        public double? SellingPrice { get; init; }
        public double? OPrice { get; init; }
        public double? WPrice { get; init; }
        public double? MRP { get; init; }
        public double? VAT { get; init; }
    }

    /// <summary>
    /// All fields are strings with empty defaults, so an item with no Woo ids shows empty values
    /// instead of null.
    /// </summary>
    public sealed class WooItemRow
    {
        public string UID { get; init; } = "";
        public string Name { get; init; } = "";
        public string Wooid { get; init; } = "";
        public string Parentid { get; init; } = "";
        public string Porc { get; init; } = "";
    }
}
