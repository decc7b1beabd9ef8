/*
 * Represents one row of the sales_items table as an object whose properties can only be set when
 * it is created. The Table and Column attributes name the table and column that each property maps
 * to. The class also carries bill-line values that have no Column attribute. The static TryFrom
 * factory copies a bill query's columns into matching properties in one object initializer, turns
 * the numeric payment into text, and reads the moredetails text through
 * ZendeRixHelper.TryDeserialize. Any property the factory does not name keeps its default, so a
 * factory-built line holds only what the query supplied.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.Models.Sealed
{
    /// <summary>
    /// The class is sealed and every property is init-only, so a loaded line cannot be changed in
    /// place; to change a value, build a new instance.
    /// </summary>
    [Table("sales_items")]
    public sealed class SalesItems
    {
        /// <summary>
        /// Almost every column property is nullable, so a NULL in the row still maps; readers must
        /// handle null, since lifted arithmetic spreads it, e.g. Qty 2 times a null Price gives
        /// null, not 0.
        /// </summary>
        [Column("slno")]
        public int? Slno { get; init; }

        [Column("ItemID")]
        public string? ItemID { get; init; }

        [Column("Item")]
        public string? Item { get; init; }

        [Column("Qty")]
        public double? Qty { get; init; }

        [Column("Price")]
        public double? Price { get; init; }

        /// <summary>
        /// Disc is the numeric discount; TryFrom fills it from its disc argument, while the
        /// separate string Discount property receives the discount text.
        /// </summary>
        [Column("Disc")]
        public double? Disc { get; init; }

        [Column("GTotal")]
        public double? GTotal { get; init; }

        [Column("Date")]
        public DateTime? Date { get; init; }

        [Column("InvoiceNo")]
        public string? InvoiceNo { get; init; }

        [Column("CosName")]
        public string? CosName { get; init; }

        [Column("Cosid")]
        public string? Cosid { get; init; }

        [Column("Wholesale")]
        public double? Wholesale { get; init; }

        [Column("Total")]
        public double? Total { get; init; }

        [Column("invoicetype")]
        public string? Invoicetype { get; init; }

        [Column("RetunAmt")]
        public double? RetunAmt { get; init; }

        [Column("Biller")]
        public string? Biller { get; init; }

        [Column("BillStatus")]
        public string? BillStatus { get; init; }

        [Column("Cashier")]
        public string? Cashier { get; init; }

        [Column("invvid")]
        public int? Invvid { get; init; }

        [Column("Time")]
        public string? Time { get; init; }

        [Column("Vat")]
        public double? Vat { get; init; }

        [Column("Bundle")]
        public double? Bundle { get; init; }

        [Column("Qtyin")]
        public string? Qtyin { get; init; }

        [Column("Tx")]
        public string? Tx { get; init; }

        [Column("AgentId")]
        public string? AgentId { get; init; }

        /// <summary>
        /// Id and Slno are separate columns; TryFrom sets only Id from its id argument, so Slno
        /// stays null on factory-built lines.
        /// </summary>
        [Column("id")]
        public int? Id { get; init; }

        /// <summary>
        /// InvoiceNo1 is the integer counterpart of the string InvoiceNo; TryFrom passes its
        /// nullable invoiceNo1 straight through, so a missing number stays null.
        /// </summary>
        [Column("InvoiceNo1")]
        public int? InvoiceNo1 { get; init; }

        /// <summary>
        /// Payment is text even though TryFrom receives a double; the factory formats it with the
        /// invariant culture, so 1250.5 becomes "1250.5" even where the current culture writes
        /// "1250,5", and it should be parsed back the same way.
        /// </summary>
        [Column("payment")]
        public string? Payment { get; init; }

        /// <summary>
        /// TaxAmd is filled by TryFrom from its taxval argument.
        /// </summary>
        [Column("TaxAmd")]
        public double? TaxAmd { get; init; }

        [Column("cashback")]
        public double? Cashback { get; init; }

        [Column("ccc")]
        public string? Ccc { get; init; }

        [Column("code")]
        public string? Code { get; init; }

        [Column("cusProfit")]
        public double? CusProfit { get; init; }

        [Column("card")]
        public string? Card { get; init; }

        [Column("cardpayment")]
        public double? Cardpayment { get; init; }

        [Column("cusother")]
        public string? Cusother { get; init; }

        [Column("mrp")]
        public double? Mrp { get; init; }

        [Column("CGST")]
        public double? CGST { get; init; }

        [Column("cusstate")]
        public string? Cusstate { get; init; }

        [Column("IGST")]
        public double? IGST { get; init; }

        [Column("SGST")]
        public double? SGST { get; init; }

        [Column("cusgst")]
        public string? Cusgst { get; init; }

        [Column("Alias")]
        public string? Alias { get; init; }

        [Column("agent")]
        public string? Agent { get; init; }

        [Column("refinvoice")]
        public string? Refinvoice { get; init; }

        [Column("advpayment")]
        public double? Advpayment { get; init; }

        [Column("Oldcredit")]
        public double? Oldcredit { get; init; }

        [Column("cess")]
        public string? Cess { get; init; }

        /// <summary>
        /// TryFrom builds this object from the moredetails text through
        /// ZendeRixHelper.TryDeserialize and substitutes an empty SalesMoreDetails when the helper
        /// returns null, so a factory-built line never has a null Moredetails.
        /// </summary>
        [Column("moredetails")]
        public SalesMoreDetails? Moredetails { get; init; }

        /// <summary>
        /// TryFrom fills Ref from its refx argument; Refinvoice is a different column with its own
        /// argument.
        /// </summary>
        [Column("Ref")]
        public string? Ref { get; init; }

        /// <summary>
        /// CreatedAt and UpdatedAt are the only non-nullable column properties; TryFrom does not
        /// set them, so on factory-built lines they hold default(DateTime), i.e. DateTime.MinValue.
        /// </summary>
        [Column("created_at")]
        public DateTime CreatedAt { get; init; }

        [Column("updated_at")]
        public DateTime UpdatedAt { get; init; }

        /// <summary>
        /// Category has no Column attribute and TryFrom never sets it, so it stays an empty string
        /// unless another initializer supplies it.
        /// </summary>
        public string Category { get; init; } = string.Empty;

        /// <summary>
        /// Line values read with a bill for editing or printing (not columns of this table): the
        /// cost, net cost, extra cost and profit of the line, the item kind, batch and size, the
        /// tax text, the discount amount and threshold price, who entered it, the invoice type and
        /// device, and whether it was delivered / is a service item.
        /// </summary>
        public double Cost { get; init; }
        /// <summary>
        /// TryFrom sets none of the values from Cost through ServiceItem, so factory-built lines
        /// carry 0, empty strings or false in them.
        /// </summary>
        public double NetCost { get; init; }
        public double Addcost { get; init; }
        public double Profit { get; init; }
        public string Porc { get; init; } = "";
        public string Batch { get; init; } = "";
        /// <summary>The line counts in the customer's sales (1) or not (0).</summary>
        public int SInCust { get; init; }
        public string Size { get; init; } = "";
        public string Tax { get; init; } = "";
        public double Discamt { get; init; }
        public double Tenderdamt { get; init; }
        public string Staff { get; init; } = "";
        public string Admin { get; init; } = "";
        public string InvType { get; init; } = "";
        public string Usr { get; init; } = "";
        public string Device { get; init; } = "";
        public bool Delivered { get; init; }
        public bool ServiceItem { get; init; }

        /// <summary>The order agent, tax value, balance, description and account codes of a bill line as a bill query reads them.</summary>
        public string OrderAgent { get; init; } = "";
        public string Discount { get; init; } = "";
        public string Ccode { get; init; } = "";
        /// <summary>
        /// Balance and TotAmount are doubles taken straight from the query, unlike Payment, which
        /// TryFrom stores as text.
        /// </summary>
        public double Balance { get; init; }
        public string Description { get; init; } = "";
        public string Accode { get; init; } = "";
        public double TotAmount { get; init; }
        public string RefAccode { get; init; } = "";
        /// <summary>
        /// EmpId comes from TryFrom's empid argument; DeletedEmpId and DeletedEmpName are separate
        /// string fields.
        /// </summary>
        public int EmpId { get; init; }
        /// <summary>An ingredient the line uses, and the kitchen/printer, table and order type of a KOT line.</summary>
        public string IngredientsId { get; init; } = "";
        public string IngredientName { get; init; } = "";
        public double IngredientsQty { get; init; }
        public string Kitchen { get; init; } = "";
        public string PrinterName { get; init; } = "";
        /// <summary>
        /// TableNumber defaults to 1 only when no value is given; TryFrom always passes
        /// tableNumber, so a 0 from the query replaces the default.
        /// </summary>
        public int TableNumber { get; init; } = 1;
        public int SEditing { get; init; }
        public string OrderType { get; init; } = "";
        public string InvoiceCategory { get; init; } = "";
        public string DeletedEmpId { get; init; } = "";
        public string DeletedEmpName { get; init; } = "";
        /// <summary>
        /// EodDate is held as text, not as DateTime like Date, so comparing it needs parsing in
        /// whatever format the query returns.
        /// </summary>
        public string EodDate { get; init; } = "";
        /// <summary>
        /// IRN is the last non-column value TryFrom fills; the factory also sets BillStatus, a
        /// Column property, so one call mixes column and non-column values.
        /// </summary>
        public string IRN { get; init; } = "";

        /// <summary>A bill line from the columns of a bill query, in the query's column order.</summary>
        public static SalesItems TryFrom(int id, string itemId, double qty, string qtyin, string item, string alias, string code,
            double price, double wholesale, double mrp, double bundle, DateTime? date, string time, string agentId, string orderAgent,
            string invoiceNo, string cosid, string cosname, string tx, string cess, double vat, string discount, double disc,
            double taxval, int? invoiceNo1, string biller, string ccode, double cardpayment, string ccc, int invvid, double gTotal,
            double payment, double balance, string description, string accode, string invoicetype, double totamount, string refx,
            string refaccode, int empid, string ingredientsId, string ingredientName, double ingredientsQty, string kitchen,
            string printerName, int tableNumber, int sediting, string ordertype, string refinvoice, string invoicecategory,
            string deletedempid, string deletedempname, string eoddate, string irn, string billStatus, string? moredetails = null)
            => new SalesItems
            {
                Id = id, ItemID = itemId, Qty = qty, Qtyin = qtyin, Item = item, Alias = alias, Code = code,
                Price = price, Wholesale = wholesale, Mrp = mrp, Bundle = bundle, Date = date, Time = time,
                AgentId = agentId, OrderAgent = orderAgent, InvoiceNo = invoiceNo, Cosid = cosid, CosName = cosname,
                Tx = tx, Cess = cess, Vat = vat, Discount = discount, Disc = disc, TaxAmd = taxval, InvoiceNo1 = invoiceNo1,
                Biller = biller, Ccode = ccode, Cardpayment = cardpayment, Ccc = ccc, Invvid = invvid, GTotal = gTotal,
                Payment = payment.ToString(System.Globalization.CultureInfo.InvariantCulture), Balance = balance, Description = description, Accode = accode, Invoicetype = invoicetype,
                TotAmount = totamount, Ref = refx, RefAccode = refaccode, EmpId = empid, IngredientsId = ingredientsId,
                IngredientName = ingredientName, IngredientsQty = ingredientsQty, Kitchen = kitchen, PrinterName = printerName,
                TableNumber = tableNumber, SEditing = sediting, OrderType = ordertype, Refinvoice = refinvoice,
                InvoiceCategory = invoicecategory, DeletedEmpId = deletedempid, DeletedEmpName = deletedempname,
                EodDate = eoddate, IRN = irn, BillStatus = billStatus,
                Moredetails = ZendeRix.cs.ZendeRixHelper.TryDeserialize<SalesMoreDetails>(moredetails) ?? new SalesMoreDetails(),
            };
    }
}
