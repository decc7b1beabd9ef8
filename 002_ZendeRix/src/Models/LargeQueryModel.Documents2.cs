/*
 * Reads purchase-side inventory documents, stock transfers, account transactions, expenses,
 * journal lines and productions from MySQL up to a period end, and turns each loaded document into
 * debit and credit BookLine postings. Each load method clears its list, builds a parameterised
 * WHERE clause with @to set to the end of the last day plus optional account, item, cost-centre,
 * date and outlet filters, and streams rows through PelbeVanDb.MySQLStreamAsync. Purchases are
 * grouped into bills by number and mode, and transfers into documents by id and direction; the
 * other kinds give one entry per row. Each entry's ToBookAccounts builds its postings, and
 * ToBookAccountsReadOnly passes them with a TBSingle index to PostLines. On any exception a load
 * logs the message through MessageBox2, returns false and keeps the rows it had already added.
 */
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel
    {
        private static DateTime EndOfDay(DateTime toDate) => toDate == DateTime.MaxValue ? toDate : toDate.Date.AddDays(1).AddTicks(-1);

        /// <summary>
        /// Gives a JObject for a details column and never throws. Text that fails the validity
        /// check, or that parses as JSON but is not an object (an array, for example, makes
        /// JObject.Parse throw), becomes an empty JObject, so the JDouble and JString lookups that
        /// follow see missing keys.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject JsonOf(string json)
        {
            if (!ZendeRixHelper.IsValidJson(json)) return new Newtonsoft.Json.Linq.JObject();
            try { return Newtonsoft.Json.Linq.JObject.Parse(json); } catch { return new Newtonsoft.Json.Linq.JObject(); }
        }

        private static double JDouble(Newtonsoft.Json.Linq.JObject o, string path) => ZendeRixHelper.ToDouble(o.SelectToken(path)?.ToString() ?? "");
        /// <summary>
        /// A missing token yields "". A token that is not a string is returned as its JSON text, so
        /// a nested object comes back as formatted JSON and not as a plain value.
        /// </summary>
        private static string JString(Newtonsoft.Json.Linq.JObject o, string path) => o.SelectToken(path)?.ToString() ?? "";

        /// <summary>The purchase-side documents (purchases, returns, adjustments, opening stock, damage ...) read for a report.</summary>
        public partial class TBPurchaseList
        {
            /// <summary>
            /// Holds one invoice per (InvNo, mode) pair, in the order of each pair's first row.
            /// That order follows the query's ORDER BY Date, InvNo.
            /// </summary>
            public List<TBPurchaseInvoice> PurchaseData { get; set; } = new();

            /// <summary>
            /// Reads the inventory documents up to <paramref name="toDate"/> with their lines and the
            /// bill's details; <paramref name="accId"/> keeps those of that supplier (not for a virtual
            /// account), <paramref name="uid"/> the lines of that item. False when the read fails.
            /// </summary>
            public async Task<bool> LoadDetailedData(DateTime toDate, string accId = "", string uid = "", string costcentre = "",
                bool isVirtualAccount = false, OutletScope scope = OutletScope.Books)
            {
                // Clears first so that calling the loader again replaces the earlier result and
                // does not add to it.
                PurchaseData.Clear();
                // @to is the end of the requested day, so documents dated at any time on that day
                // are included.
                var p = new Dictionary<string, object?> { ["@to"] = EndOfDay(toDate) };
                // Lines whose Ref is 'Disable' are left out. No lower date bound is applied, so
                // every document up to the period end is read.
                string where = " i.`Ref` != 'Disable' AND i.`Date` <= @to ";
                // The supplier filter is skipped for a virtual account or a built-in account id.
                // In that case the bills of all suppliers are read.
                if (!string.IsNullOrEmpty(accId) && !isVirtualAccount && !IsBuiltInAccount(accId)) { where += " AND i.`SupplierId` = @acc "; p["@acc"] = accId; }
                // The item filter removes the other lines of a bill, so a bill read this way has
                // only that item's lines, and its Taxable, TaxAmt and GTotal cover only those
                // lines.
                if (!string.IsNullOrEmpty(uid)) { where += " AND i.`uid` = @uid "; p["@uid"] = uid; }
                where += CostcentreFilter(costcentre, "m.`MoreDetails`->>'$.centres'");
                where += scope switch
                {
                    // Books scope filters on the line's outlet_id. StockLocations scope filters on
                    // the location key taken from the line's LocationId JSON value. Any other
                    // scope adds only a space, so no outlet filter applies.
                    OutletScope.Books => PelbeVanBranchScope.ReportAnd("i.`outlet_id`"),
                    OutletScope.StockLocations => PelbeVanBranchScope.ReportStockLocAnd(LocKeySql("i.`moredetails`->>'$.LocationId'")),
                    _ => " ",
                };
                // Text that is not valid JSON in either details column is replaced by '{}'. The
                // join takes only the highest-id moredetails row for the bill number, so each
                // inventory line appears once even when a bill has several detail rows.
                string sql = "SELECT i.`InvNo`, i.`InvId`, i.`Mode`, i.`SupplierId`, i.`Date`, i.`uid`, i.`Itemname`, i.`Qty`, i.`free`, i.`ItemBuyingPrice`, " +
                             "i.`itemDiscount`, i.`TotalPrice`, i.`Tax`, i.`intersate`, i.`Cess`, i.`Notes`, " +
                             "CASE WHEN JSON_VALID(i.`moredetails`) THEN i.`moredetails` ELSE '{}' END AS `lineMore`, " +
                             "CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails` ELSE '{}' END AS `billMore` " +
                             "FROM `inventory` i LEFT JOIN `moredetails` m ON m.`id` = (SELECT MAX(mm.`id`) FROM `moredetails` mm WHERE mm.`Table` = 'inventory' AND mm.`RefNo` = i.`InvNo`) " +
                             "WHERE " + where + " ORDER BY i.`Date`, i.`InvNo`;";
                try
                {
                    // Maps (InvNo, mode name) to the bill already built, so later lines of the
                    // same bill attach to it.
                    var bills = new Dictionary<(string, string), TBPurchaseInvoice>();
                    // Each row is projected into an anonymous record. The values in p bind the
                    // @to, @acc and @uid placeholders.
                    await foreach (var r in PelbeVanDb.MySQLStreamAsync(sql, r => new
                    {
                        InvNo = r.SafeStr("InvNo"), InvId = r.SafeStr("InvId"), Mode = r.SafeStr("Mode"), SupplierId = r.SafeStr("SupplierId"),
                        Date = ReadDate(r, "Date") ?? DateTime.MinValue, Uid = r.SafeStr("uid"), Name = r.SafeStr("Itemname"),
                        Qty = r.SafeDouble("Qty"), Free = r.SafeDouble("free"), Bp = r.SafeDouble("ItemBuyingPrice"),
                        Disc = r.SafeDouble("itemDiscount"), Total = r.SafeDouble("TotalPrice"), Tax = r.SafeDouble("Tax"),
                        Inter = r.SafeStr("intersate"), Cess = r.SafeDouble("Cess"), Notes = r.SafeStr("Notes"),
                        LineMore = r.SafeStr("lineMore"), BillMore = r.SafeStr("billMore"),
                    }, "", p))
                    {
                        // The mode text is parsed case-insensitively. Text that matches no
                        // PurchaseMode name is treated as a plain Purchase.
                        var mode = Enum.TryParse(r.Mode, true, out PurchaseMode pm) ? pm : PurchaseMode.Purchase;
                        // The key includes the mode, so one document number used under two modes
                        // (a purchase and a return, say) becomes two separate bills.
                        var key = (r.InvNo, mode.ToString());
                        // Only the first row of a bill builds its header, so supplier, date, notes
                        // and bill details come from that row. Later rows add lines only.
                        if (!bills.TryGetValue(key, out var bill))
                        {
                            // The bill-level JSON is parsed once per bill, not once per line.
                            var o = JsonOf(r.BillMore);
                            // InvId takes the InvNo column. Narration uses the line's Notes when
                            // present and falls back to the bill JSON's "More". The charges come
                            // from the bill JSON keys as named, including "Discound" and
                            // "Roundoff".
                            bill = new TBPurchaseInvoice
                            {
                                InvId = r.InvNo, InvType = mode, SupplierId = r.SupplierId, _date = r.Date, CreatedAt = r.Date,
                                Narration = string.IsNullOrEmpty(r.Notes) ? JString(o, "More") : r.Notes,
                                Costcentre = JString(o, "centres"),
                                Shipping = JDouble(o, "Shipment"), Additional = JDouble(o, "Additional"), DiscAmt = JDouble(o, "Discound"),
                                TCSAmt = JDouble(o, "TCSAmt"), TDSAmt = JDouble(o, "TDSAmt"), RoundOff = JDouble(o, "Roundoff"),
                                LpoNo = JString(o, "LpoNo"),
                            };
                            // The bill is stored both in the dictionary, for lookup by key, and in
                            // the list, to keep first-seen order for the report.
                            bills[key] = bill;
                            PurchaseData.Add(bill);
                        }
                        // Line-level JSON holds the unit conversion, the location and the variant
                        // data.
                        var lo = JsonOf(r.LineMore);
                        // A missing or zero conversion is stored as 1 further down, so quantities
                        // are never scaled to zero.
                        double conv = JDouble(lo, "UnitOfMain.Convert");
                        // A line counts as interstate only when the flag reads "1", "true" or
                        // "yes" (any case). Any other value, including empty, counts as
                        // intrastate.
                        bool inter = r.Inter == "1" || string.Equals(r.Inter, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(r.Inter, "yes", StringComparison.OrdinalIgnoreCase);
                        // The stored TotalPrice wins when it is non-zero. Otherwise price × qty −
                        // discount is used, so Bp 50, Qty 4, Disc 20 gives 180. Free quantity is
                        // never priced.
                        double taxable = r.Total != 0 ? r.Total : r.Bp * r.Qty - r.Disc;
                        // The whole line JSON is also read as an ItemVariant. Invalid JSON, or a
                        // null result, gives an empty variant.
                        var variant = ZendeRixHelper.IsValidJson(r.LineMore)
                            ? JsonConvert.DeserializeObject<InvetoryModel.ItemVariant>(r.LineMore, ZendeRixHelper.JsonSettings) ?? new InvetoryModel.ItemVariant()
                            : new InvetoryModel.ItemVariant();
                        // A variant without its own document id gets this line's InvNo, so every
                        // line's variant can be traced back to its bill.
                        if (string.IsNullOrEmpty(variant.invId)) variant.invId = r.InvNo;
                        // An empty LocationId means the main stock. The line then gets the name
                        // "Main Stock" instead of the JSON "Location" value.
                        string locId = JString(lo, "LocationId");
                        // The tax rate is split by the interstate flag. Interstate puts the full
                        // rate in IGST; otherwise it is halved, so 18 gives CGST 9 and SGST 9.
                        // Free quantity is always taken at a conversion of 1.
                        bill.Data.Add(new TBPurchaseInvoice.TBPurchaseItem
                        {
                            InvId = r.InvNo, Mode = mode, _date = r.Date, UID = r.Uid, Name = r.Name,
                            Qty = r.Qty, Free = r.Free, UOMConvertMain = conv == 0 ? 1 : conv, UOMConvertFree = 1,
                            BuyingPrice = r.Bp, Taxable = taxable, TaxPer = r.Tax,
                            IGST = inter ? r.Tax : 0, CGST = inter ? 0 : r.Tax / 2, SGST = inter ? 0 : r.Tax / 2, Cess = r.Cess,
                            Loc_id = LocKeyOf(locId), Loc = string.IsNullOrEmpty(locId) ? "Main Stock" : JString(lo, "Location"),
                            VariantMore = variant,
                        });
                    }
                    // True is returned only after every streamed row has been added.
                    return true;
                }
                catch (Exception ex)
                {
                    // The exception message is reported with the method's name as its source.
                    // PurchaseData keeps whatever bills were built before the failure.
                    MessageBox2.GetService().Debug(ex.Message, nameof(TBPurchaseList) + "." + nameof(LoadDetailedData));
                    return false;
                }
            }

            public partial class TBPurchaseInvoice
            {
                /// <summary>The document number (inventory.InvNo) and its kind.</summary>
                public string InvId { get; set; } = "";
                /// <summary>
                /// The document kind decides whether and in which direction ToBookAccounts posts.
                /// </summary>
                public PurchaseMode InvType { get; set; }
                /// <summary>
                /// Only Return reverses the postings. Other non-purchase modes post nothing.
                /// </summary>
                public bool IsReturn => InvType == PurchaseMode.Return;
                public string SupplierId { get; set; } = "";
                /// <summary>
                /// The document date taken from the first line read. CreatedAt is set to the same
                /// value on load.
                /// </summary>
                public DateTime _date { get; set; }
                public DateTime? CreatedAt { get; set; }
                public string Narration { get; set; } = "";
                public string Costcentre { get; set; } = "";
                public string LpoNo { get; set; } = "";
                /// <summary>
                /// The lines of the bill. When the load used an item filter, these are only that
                /// item's lines.
                /// </summary>
                public List<TBPurchaseItem> Data { get; set; } = new();
                /// <summary>
                /// The same list instance as Data, not a copy.
                /// </summary>
                public List<TBPurchaseItem> PurchaseItems => Data;

                /// <summary>Bill totals from its lines: value without tax, tax (cess apart) and cess.</summary>
                public double Taxable => Data.Sum(x => x.Taxable);
                /// <summary>
                /// Tax is worked out from each line's TaxPer, not from its CGST, SGST or IGST
                /// split.
                /// </summary>
                public double TaxAmt => Data.Sum(x => x.TaxAmt);
                public double TotalCess => Data.Sum(x => x.CessAmt);
                /// <summary>The bill's charges and deductions.</summary>
                public double Shipping { get; set; }
                public double Additional { get; set; }
                public double DiscAmt { get; set; }
                public double TCSAmt { get; set; }
                public double TDSAmt { get; set; }
                /// <summary>
                /// These charges feed GTotal with Shipping, Additional, TCS and RoundOff added and
                /// the discount and TDS taken off. For example, Taxable 1000, tax 180, Shipping 50,
                /// Disc 30, TDS 10 and RoundOff 0 give 1190.
                /// </summary>
                public double RoundOff { get; set; }
                /// <summary>What the supplier is owed for the bill.</summary>
                public double GTotal => Taxable + TaxAmt + TotalCess + Shipping + Additional - DiscAmt + TCSAmt - TDSAmt + RoundOff;

                /// <summary>
                /// The postings of a purchase (a return the other way): purchases by tax rate, input
                /// taxes and cess, charges, TCS on the debit side; the supplier, TDS, discount on the
                /// credit side. Stock adjustments, damage and opening stock post nothing here.
                /// </summary>
                public List<BookLine> ToBookAccounts()
                {
                    // The postings are built new on each call. Nothing is cached on the invoice.
                    var lines = new List<BookLine>();
                    // Only Purchase, InterBranchPurchase and Return post. Every other mode returns
                    // an empty list.
                    if (InvType is not (PurchaseMode.Purchase or PurchaseMode.InterBranchPurchase or PurchaseMode.Return)) return lines;
                    // A return uses sign −1, so every debit below becomes a credit and every
                    // credit a debit.
                    int sign = IsReturn ? -1 : 1;
                    // Skips amounts within 1e-7 of zero. A positive signed amount goes on the
                    // debit side; a negative one goes on the credit side as a positive value. For
                    // a return with Taxable 100, the signed amount is −100, which becomes a credit
                    // of 100.
                    void Dr(string acc, double amt) { if (Math.Abs(amt) > 0.0000001) lines.Add(sign * amt >= 0 ? new BookLine(acc, sign * amt, 0) : new BookLine(acc, 0, -sign * amt)); }
                    // A credit is a debit of the negated amount, so it follows the same sign and
                    // zero rules.
                    void Cr(string acc, double amt) => Dr(acc, -amt);
                    foreach (var line in Data)
                    {
                        // Each item line debits its own purchase account for its tax rate. The
                        // rate is formatted with "0.##" in invariant culture, so 12.5 gives
                        // TaxPurchase_12.5_999 and 18 gives TaxPurchase_18_999. Lines with the
                        // same rate give separate postings.
                        Dr("TaxPurchase_" + line.TaxPer.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "_999", line.Taxable);
                        // Each (account, amount) pair that TaxAccounts yields for the "IP" prefix
                        // and the line's rates is debited with the same sign rule.
                        foreach (var (acc, amt) in TaxAccounts("IP", line.Taxable, line.TaxPer, line.CGST, line.SGST, line.IGST, line.Cess))
                            Dr(acc, amt);
                    }
                    // Bill-level charges are posted once per bill, after all line postings.
                    Dr("ShippingChargesPurchase_999", Shipping);
                    Dr("AdditionalChargesPurchase_999", Additional);
                    Dr("PurchaseTCS_999", TCSAmt);
                    // TDS and the discount are credits because they reduce what the supplier is
                    // owed.
                    Cr("PurchaseTDS_999", TDSAmt);
                    Cr("DiscountPurchase_999", DiscAmt);
                    Dr("PurchaseRoundoff_999", RoundOff);
                    // The supplier is credited with GTotal, or debited for a return. This balances
                    // the debits above when the tax amounts yielded add up to TaxAmt plus
                    // TotalCess.
                    Cr(SupplierId, GTotal);
                    return lines;
                }

                /// <summary>
                /// Builds the postings fresh and hands them, with the index, to PostLines.
                /// </summary>
                public void ToBookAccountsReadOnly(IDictionary<string, TBSingle> index) => PostLines(ToBookAccounts(), index);

                public partial class TBPurchaseItem
                {
                    public string InvId { get; set; } = "";
                    public PurchaseMode Mode { get; set; }
                    public DateTime _date { get; set; }
                    public string UID { get; set; } = "";
                    public string Name { get; set; } = "";
                    /// <summary>
                    /// Quantity in purchase units. UOMConvertMain gives the base units per purchase
                    /// unit.
                    /// </summary>
                    public double Qty { get; set; }
                    public double Free { get; set; }
                    /// <summary>Base units per purchase unit of the quantity and of the free quantity.</summary>
                    public double UOMConvertMain { get; set; } = 1;
                    /// <summary>
                    /// The loader always sets this to 1.
                    /// </summary>
                    public double UOMConvertFree { get; set; } = 1;
                    public double BuyingPrice { get; set; }
                    /// <summary>
                    /// Line value before tax: the stored total, or price × qty − discount.
                    /// </summary>
                    public double Taxable { get; set; }
                    /// <summary>
                    /// Tax rate in percent. CGST, SGST and IGST hold the split of this rate, not
                    /// amounts.
                    /// </summary>
                    public double TaxPer { get; set; }
                    public double CGST { get; set; }
                    public double SGST { get; set; }
                    public double IGST { get; set; }
                    public double Cess { get; set; }
                    /// <summary>
                    /// Tax is Taxable × rate / 100, so Taxable 200 at 18 gives 36.
                    /// </summary>
                    public double TaxAmt => Taxable * TaxPer / 100;
                    public double IGSTAmt => Taxable * IGST / 100;
                    public double CGSTAmt => Taxable * CGST / 100;
                    public double SGSTAmt => Taxable * SGST / 100;
                    /// <summary>
                    /// Cess is a percentage of Taxable like the other rates. It is kept apart from
                    /// TaxAmt and added in GTotal.
                    /// </summary>
                    public double CessAmt => Taxable * Cess / 100;
                    public double GTotal => Taxable + TaxAmt + CessAmt;
                    public string Loc { get; set; } = "";
                    /// <summary>
                    /// The location key derived from the line's LocationId; an empty id gives
                    /// whatever key LocKeyOf returns for "".
                    /// </summary>
                    public string Loc_id { get; set; } = "";
                    /// <summary>The line's variants (and the document it belongs to, invId).</summary>
                    public InvetoryModel.ItemVariant VariantMore { get; set; } = new();
                }
            }
        }

        /// <summary>The stock transfers read for a report.</summary>
        public partial class TBStockTransferList
        {
            /// <summary>
            /// Holds one document per (transferid, direction), in order of first row. The query
            /// sorts rows by transfer date and then transfer id.
            /// </summary>
            public List<TBStockTransfer> StockTransferData { get; set; } = new();

            /// <summary>
            /// Reads the stock transfers up to <paramref name="toDate"/> (from <paramref name="from"/>
            /// when given); <paramref name="accId"/> keeps those of that location account,
            /// <paramref name="uid"/> the lines of that item. False when the read fails.
            /// </summary>
            public async Task<bool> LoadData(DateTime toDate, string accId = "", string uid = "", DateTime? from = null, OutletScope scope = OutletScope.Books)
            {
                // Clears so that a repeated load replaces the earlier result.
                StockTransferData.Clear();
                var p = new Dictionary<string, object?> { ["@to"] = EndOfDay(toDate) };
                // Rows with status 'Disabled' are left out. The upper bound is the end of the last
                // day.
                string where = " `status` != 'Disabled' AND `transferdate` <= @to ";
                // A from of DateTime.MinValue means no lower bound. Otherwise only its date part
                // is used, so the whole first day is included.
                if (from is DateTime f && f != DateTime.MinValue) { where += " AND `transferdate` >= @from "; p["@from"] = f.Date; }
                // The account id is matched against loc_id both as stored and with an "LC_" prefix
                // added, so either form of the location's id selects its rows.
                if (!string.IsNullOrEmpty(accId) && !IsBuiltInAccount(accId)) { where += " AND (`loc_id` = @acc OR CONCAT('LC_', `loc_id`) = @acc) "; p["@acc"] = accId; }
                if (!string.IsNullOrEmpty(uid)) { where += " AND `uid` = @uid "; p["@uid"] = uid; }
                // Only StockLocations scope filters by the location key of this end of the
                // transfer. Books scope adds no outlet filter here.
                if (scope == OutletScope.StockLocations) where += PelbeVanBranchScope.ReportStockLocAnd(LocKeySql(TransferThisEndSql));
                // Invalid JSON in moredetails becomes '{}', so JsonOf always gets text it can
                // read.
                string sql = "SELECT `transferid`, `transferdate`, `uid`, `itemname`, `quantity`, `inout`, `loc_id`, `location`, `locref`, `status`, `BPrice`, `TotalBPrice`, " +
                             "CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE '{}' END AS `more` FROM `stocktransfer` WHERE " + where + " ORDER BY `transferdate`, `transferid`;";
                try
                {
                    // The set of local location ids is built once per load and tested for each new
                    // document.
                    var local = LocalTransferLocIds();
                    // The key includes the direction, so the sending row and the receiving row of
                    // one transfer id become two documents.
                    var docs = new Dictionary<(string, bool), TBStockTransfer>();
                    await foreach (var r in PelbeVanDb.MySQLStreamAsync(sql, r => new
                    {
                        Id = r.SafeStr("transferid"), Date = ReadDate(r, "transferdate") ?? DateTime.MinValue, Uid = r.SafeStr("uid"),
                        Name = r.SafeStr("itemname"), Qty = r.SafeDouble("quantity"), InOut = r.SafeStr("inout"),
                        LocId = r.SafeStr("loc_id"), Location = r.SafeStr("location"), Status = r.SafeStr("status"),
                        Bp = ZendeRixHelper.ToDouble(r.SafeStr("BPrice")), More = r.SafeStr("more"),
                    }, "", p))
                    {
                        // Only "In" (any case) marks the receiving side. Any other value is
                        // treated as the sending side.
                        bool isIn = string.Equals(r.InOut, "In", StringComparison.OrdinalIgnoreCase);
                        var key = (r.Id, isIn);
                        // The row JSON is parsed before the lookup because every line needs its
                        // conversion, price and tax.
                        var o = JsonOf(r.More);
                        if (!docs.TryGetValue(key, out var doc))
                        {
                            // The header comes from the first row of the document. A status of
                            // "Pending" (any case) marks it not done; any other status, including
                            // empty, counts as done.
                            doc = new TBStockTransfer
                            {
                                transferid = r.Id, _date = r.Date, CreatedAt = r.Date, IsStockIn = isIn, Loc_id = r.LocId, Location = r.Location,
                                IsLocalTransfer = local.Contains(r.LocId),
                                Done = !string.Equals(r.Status, "Pending", StringComparison.OrdinalIgnoreCase),
                            };
                            docs[key] = doc;
                            StockTransferData.Add(doc);
                        }
                        // Quantities are scaled to base units by "UoM.Conv", so 3 with a
                        // conversion of 12 gives 36. A missing or zero conversion counts as 1.
                        double conv = JDouble(o, "UoM.Conv");
                        // The BPrice column is used when non-zero; otherwise the JSON "bp" value
                        // is used.
                        double bp = r.Bp != 0 ? r.Bp : JDouble(o, "bp");
                        // Each line copies the document's local flag and the other end's location,
                        // so lines can be read without their document.
                        doc.Data.Add(new TBStockTransfer.TBStockTransferItem
                        {
                            UID = r.Uid, Name = r.Name, _date = r.Date, IsStockIn = isIn, isLocal = doc.IsLocalTransfer,
                            Qty = r.Qty * (conv == 0 ? 1 : conv), bp = bp, tax = JDouble(o, "tx"), loc_id = r.LocId, location = r.Location,
                        });
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().Debug(ex.Message, nameof(TBStockTransferList) + "." + nameof(LoadData));
                    return false;
                }
            }

            public partial class TBStockTransfer
            {
                public string transferid { get; set; } = "";
                public DateTime _date { get; set; }
                /// <summary>
                /// Set to the transfer date on load.
                /// </summary>
                public DateTime? CreatedAt { get; set; }
                /// <summary>This document is the receiving side.</summary>
                public bool IsStockIn { get; set; }
                /// <summary>The other end: its location id (the location's account) and name.</summary>
                public string Loc_id { get; set; } = "";
                public string Location { get; set; } = "";
                /// <summary>The other end is one of the company's own locations (not a branch).</summary>
                public bool IsLocalTransfer { get; set; }
                /// <summary>The transfer is completed (not pending).</summary>
                public bool Done { get; set; } = true;
                /// <summary>The transfer posts to the books: it goes to or comes from a branch with a location account.</summary>
                public bool IsConfiguredToBookAccount => !IsLocalTransfer && !string.IsNullOrEmpty(Loc_id);
                /// <summary>
                /// The lines, with quantities already in base units.
                /// </summary>
                public List<TBStockTransferItem> Data { get; set; } = new();

                /// <summary>The location account against the stock transfer account of each tax rate.</summary>
                public List<BookLine> ToBookAccounts()
                {
                    // Posts nothing when there are no lines. It does not look at Done or
                    // IsConfiguredToBookAccount.
                    var lines = new List<BookLine>();
                    // Lines are grouped by tax rate, so each rate gets its own pair of postings.
                    foreach (var g in Data.GroupBy(x => x.tax))
                    {
                        // The group's value is the sum of bp × Qty. A group near zero is skipped.
                        double v = g.Sum(x => x.BPriceTotal);
                        if (Math.Abs(v) < 0.0000001) continue;
                        // The account name carries the rate formatted "0.##" in invariant culture,
                        // as in TaxStockTransferIn_5_999.
                        string acc = (IsStockIn ? "TaxStockTransferIn_" : "TaxStockTransferOut_") + g.Key.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "_999";
                        lines.Add(IsStockIn ? new BookLine(acc, v, 0) : new BookLine(acc, 0, v));
                        lines.Add(IsStockIn ? new BookLine(Loc_id, 0, v) : new BookLine(Loc_id, v, 0));
                    }
                    return lines;
                }

                /// <summary>
                /// Builds the postings fresh and passes them, with the index, to PostLines.
                /// </summary>
                public void ToBookAccountsReadOnly(IDictionary<string, TBSingle> index) => PostLines(ToBookAccounts(), index);

                public partial class TBStockTransferItem
                {
                    public string UID { get; set; } = "";
                    public string Name { get; set; } = "";
                    public DateTime _date { get; set; }
                    public bool IsStockIn { get; set; }
                    /// <summary>
                    /// Copied from the document's IsLocalTransfer.
                    /// </summary>
                    public bool isLocal { get; set; }
                    /// <summary>The other end of the transfer (location id and name).</summary>
                    public string loc_id { get; set; } = "";
                    public string location { get; set; } = "";
                    /// <summary>
                    /// Quantity in base units, already multiplied by the conversion on load.
                    /// </summary>
                    public double Qty { get; set; }
                    /// <summary>Buying price per unit and the tax rate the transfer carries.</summary>
                    public double bp { get; set; }
                    public double tax { get; set; }
                    /// <summary>
                    /// Line value at the buying price. The tax rate is not applied.
                    /// </summary>
                    public double BPriceTotal => bp * Qty;
                }
            }
        }

        /// <summary>The account transactions (receipts, payments, contra ...) read for a report.</summary>
        public partial class TBTranxList
        {
            /// <summary>
            /// One entry per acctransaction row, in date and then id order.
            /// </summary>
            public List<TBTranxEntry> TranxData { get; set; } = new();

            /// <summary>Reads the transactions up to <paramref name="toDate"/>; <paramref name="accId"/> keeps those on that account (either side).</summary>
            public async Task<bool> LoadDetailedData(DateTime toDate, string accId = "", string costcentre = "")
            {
                // Clears so that a repeated load replaces the earlier result.
                TranxData.Clear();
                var p = new Dictionary<string, object?> { ["@to"] = EndOfDay(toDate) };
                // COALESCE keeps rows whose PelbevanRef is NULL. Without it, NULL != 'Disable'
                // would be unknown and would drop those rows.
                string where = " t.`date` <= @to AND COALESCE(t.`PelbevanRef`, '') != 'Disable' ";
                // Built-in and tax account ids skip the filter, so all transactions are read. Any
                // other account matches rows where it is on either side.
                if (!string.IsNullOrEmpty(accId) && !IsBuiltInAccount(accId) && !IsTaxAccountId(accId)) { where += " AND (t.`AccountDr` = @acc OR t.`AccountCr` = @acc) "; p["@acc"] = accId; }
                where += CostcentreFilter(costcentre, "t.`moredetails`->>'$.centres'");
                where += OpeningOutletHelper.ReportAccTransAnd("t");
                // Invalid JSON in moredetails becomes '{}'. Rows are sorted by date and then id.
                string sql = "SELECT t.`id`, t.`date`, t.`Reference`, t.`AccountCr`, t.`AccountDr`, t.`Particular`, t.`Type`, t.`Amount`, t.`ccc`, t.`PelbevanRef`, t.`perfix`, t.`entryno`, " +
                             "CASE WHEN JSON_VALID(t.`moredetails`) THEN t.`moredetails` ELSE '{}' END AS `more` FROM `acctransaction` t WHERE " + where + " ORDER BY t.`date`, t.`id`;";
                try
                {
                    // FromAcc reads the AccountDr column and ToAcc reads AccountCr. The details
                    // JSON is read into AccTransMoreDetails, with an empty one when the text is
                    // invalid or deserialises to null.
                    await foreach (var e in PelbeVanDb.MySQLStreamAsync(sql, r => new TBTranxEntry
                    {
                        id = r.SafeStr("id"), _date = ReadDate(r, "date") ?? DateTime.MinValue, RefNo = r.SafeStr("Reference"),
                        FromAcc = r.SafeStr("AccountDr"), ToAcc = r.SafeStr("AccountCr"), Particular = r.SafeStr("Particular"),
                        Details = r.SafeStr("Type"), Amt = r.SafeDouble("Amount"), ccc = r.SafeStr("ccc"), PelbevanRef = r.SafeStr("PelbevanRef"),
                        Prefix = r.SafeStr("perfix"), entryno = r.SafeStr("entryno"),
                        moredetails = ZendeRixHelper.IsValidJson(r.SafeStr("more")) ? JsonConvert.DeserializeObject<AccTransMoreDetails>(r.SafeStr("more"), ZendeRixHelper.JsonSettings) ?? new() : new(),
                    }, "", p))
                    {
                        // The creation time is taken to be the transaction date.
                        e.CreatedAt = e._date;
                        // Both account names are looked up by id in the shared account list for
                        // each row.
                        e.FromAccName = AccountsModel._allAccList.GetUsersListAccountById(e.FromAcc);
                        e.ToAccName = AccountsModel._allAccList.GetUsersListAccountById(e.ToAcc);
                        TranxData.Add(e);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().Debug(ex.Message, nameof(TBTranxList) + "." + nameof(LoadDetailedData));
                    return false;
                }
            }

            public partial class TBTranxEntry
            {
                public string id { get; set; } = "";
                public DateTime _date { get; set; }
                public DateTime? CreatedAt { get; set; }
                /// <summary>The reference (for an opening contra the party id).</summary>
                public string RefNo { get; set; } = "";
                /// <summary>The account credited (money goes out of it) and the account debited.</summary>
                public string FromAcc { get; set; } = "";
                public string ToAcc { get; set; } = "";
                public AllAccounts FromAccName { get; set; }
                public AllAccounts ToAccName { get; set; }
                public string Particular { get; set; } = "";
                /// <summary>The transaction type (Receipt, Payment, Order ...).</summary>
                public string Details { get; set; } = "";
                public double Amt { get; set; }
                public string ccc { get; set; } = "";
                public string PelbevanRef { get; set; } = "";
                public string Prefix { get; set; } = "";
                public string entryno { get; set; } = "";
                public AccTransMoreDetails moredetails { get; set; } = new();
                /// <summary>
                /// Empty when the details carry no cost centre.
                /// </summary>
                public string Costcentre => moredetails?.centres ?? "";

                public List<BookLine> ToBookAccounts()
                {
                    var lines = new List<BookLine>();
                    // A zero amount, or a ccc of "Wallet" (any case), posts nothing.
                    if (Math.Abs(Amt) < 0.0000001 || string.Equals(ccc, "Wallet", StringComparison.OrdinalIgnoreCase)) return lines;
                    // ToAcc is debited and FromAcc credited with the same amount; Amt 500 gives
                    // ToAcc Dr 500 and FromAcc Cr 500. An empty account id drops only its own
                    // side.
                    if (!string.IsNullOrEmpty(ToAcc)) lines.Add(new BookLine(ToAcc, Amt, 0));
                    if (!string.IsNullOrEmpty(FromAcc)) lines.Add(new BookLine(FromAcc, 0, Amt));
                    return lines;
                }

                /// <summary>
                /// Builds the postings fresh and passes them, with the index, to PostLines.
                /// </summary>
                public void ToBookAccountsReadOnly(IDictionary<string, TBSingle> index) => PostLines(ToBookAccounts(), index);
            }
        }

        /// <summary>The expenses read for a report.</summary>
        public partial class TBExpenseList
        {
            /// <summary>
            /// One entry per expence row, in date and then id order.
            /// </summary>
            public List<TBExpense> ExpenseData { get; set; } = new();

            /// <summary>Reads the expenses up to <paramref name="toDate"/>; <paramref name="accId"/> keeps those on that account (either side).</summary>
            public async Task<bool> LoadDetailedData(DateTime toDate, string accId = "", string costcentre = "")
            {
                // Clears so that a repeated load replaces the earlier result.
                ExpenseData.Clear();
                var p = new Dictionary<string, object?> { ["@to"] = EndOfDay(toDate) };
                // COALESCE keeps rows whose md is NULL while still leaving out those marked
                // 'Disable'.
                string where = " e.`Date` <= @to AND COALESCE(e.`md`, '') != 'Disable' ";
                // Built-in and tax account ids skip the filter. Any other account matches as payee
                // or as the paying account.
                if (!string.IsNullOrEmpty(accId) && !IsBuiltInAccount(accId) && !IsTaxAccountId(accId)) { where += " AND (e.`Payee` = @acc OR e.`account` = @acc) "; p["@acc"] = accId; }
                where += CostcentreFilter(costcentre, "e.`moredetails`->>'$.centres'");
                where += PelbeVanBranchScope.ReportAnd("e.`outlet_id`");
                string sql = "SELECT e.`expid`, e.`Date`, e.`Payee`, e.`account`, e.`Amount`, e.`tax`, e.`Expence`, e.`PayeeRef`, e.`RefNo`, " +
                             "CASE WHEN JSON_VALID(e.`moredetails`) THEN e.`moredetails` ELSE '{}' END AS `more` FROM `expence` e WHERE " + where + " ORDER BY e.`Date`, e.`id`;";
                try
                {
                    // The row JSON is parsed inside the projection because the cost centre and
                    // both credit-note flags come from it.
                    await foreach (var x in PelbeVanDb.MySQLStreamAsync(sql, r =>
                    {
                        var o = JsonOf(r.SafeStr("more"));
                        // Mode drives both flags below. An absent Mode gives "", and then both
                        // flags are false.
                        string mode = JString(o, "Mode");
                        return new TBExpense
                        {
                            ExpId = r.SafeStr("expid"), _date = ReadDate(r, "Date") ?? DateTime.MinValue,
                            FromAcc = r.SafeStr("Payee"), ToAcc = r.SafeStr("account"), Amt = r.SafeDouble("Amount"), Tax = r.SafeDouble("tax"),
                            Details = r.SafeStr("Expence"), Narration = r.SafeStr("PayeeRef"), Costcentre = JString(o, "centres"),
                            IsCreditNote = mode.Contains("CreditNote", StringComparison.OrdinalIgnoreCase) || mode.Contains("Credit Note", StringComparison.OrdinalIgnoreCase),
                            IsSchemaCreditNote = mode.Contains("Schema", StringComparison.OrdinalIgnoreCase),
                        };
                    }, "", p))
                    {
                        // The creation time is taken to be the expense date.
                        x.CreatedAt = x._date;
                        ExpenseData.Add(x);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().Debug(ex.Message, nameof(TBExpenseList) + "." + nameof(LoadDetailedData));
                    return false;
                }
            }

            public partial class TBExpense
            {
                public string ExpId { get; set; } = "";
                public DateTime _date { get; set; }
                public DateTime? CreatedAt { get; set; }
                /// <summary>The expense account debited and the account paid from (credited).</summary>
                public string FromAcc { get; set; } = "";
                public string ToAcc { get; set; } = "";
                /// <summary>
                /// The amount posted. Tax is carried on the entry but is not posted by
                /// ToBookAccounts.
                /// </summary>
                public double Amt { get; set; }
                public double Tax { get; set; }
                public string Details { get; set; } = "";
                public string Narration { get; set; } = "";
                public string Costcentre { get; set; } = "";
                public bool IsCreditNote { get; set; }
                /// <summary>
                /// Set when Mode contains "Schema" (any case), independently of IsCreditNote.
                /// </summary>
                public bool IsSchemaCreditNote { get; set; }

                public List<BookLine> ToBookAccounts()
                {
                    var lines = new List<BookLine>();
                    // A zero amount posts nothing. The credit-note flags do not change the
                    // postings.
                    if (Math.Abs(Amt) < 0.0000001) return lines;
                    // The payee account (FromAcc) is debited and the paying account (ToAcc)
                    // credited; Amt 300 gives Dr 300 and Cr 300. An empty id drops only its own
                    // side.
                    if (!string.IsNullOrEmpty(FromAcc)) lines.Add(new BookLine(FromAcc, Amt, 0));
                    if (!string.IsNullOrEmpty(ToAcc)) lines.Add(new BookLine(ToAcc, 0, Amt));
                    return lines;
                }

                /// <summary>
                /// Builds the postings fresh and passes them, with the index, to PostLines.
                /// </summary>
                public void ToBookAccountsReadOnly(IDictionary<string, TBSingle> index) => PostLines(ToBookAccounts(), index);
            }
        }

        /// <summary>The journal vouchers read for a report (one entry per journal line).</summary>
        public partial class TBJournalList
        {
            /// <summary>
            /// One entry per journal line, not per voucher, in date and then id order.
            /// </summary>
            public List<TBJournal> JournalData { get; set; } = new();

            /// <summary>Reads the journal lines up to <paramref name="toDate"/>; <paramref name="accId"/> keeps that account's own lines.</summary>
            public async Task<bool> LoadDetailedData(DateTime toDate, string accId = "", string costcentre = "")
            {
                // Clears so that a repeated load replaces the earlier result.
                JournalData.Clear();
                var p = new Dictionary<string, object?> { ["@to"] = EndOfDay(toDate) };
                // Only the date bounds journal rows. No disabled marker is checked here.
                string where = " j.`Date` <= @to ";
                // With an account filter, only that account's own lines are read. The other lines
                // of the same voucher are not loaded.
                if (!string.IsNullOrEmpty(accId) && !IsBuiltInAccount(accId) && !IsTaxAccountId(accId)) { where += " AND j.`ParticulerId` = @acc "; p["@acc"] = accId; }
                where += CostcentreFilter(costcentre, "j.`moredetails`->>'$.centres'");
                where += PelbeVanBranchScope.ReportAnd("j.`outlet_id`");
                string sql = "SELECT j.`jvno`, j.`Date`, j.`Debit`, j.`Credit`, j.`Memo`, j.`Particuler`, j.`Narration`, j.`ParticulerId`, " +
                             "CASE WHEN JSON_VALID(j.`moredetails`) THEN j.`moredetails` ELSE '{}' END AS `more` FROM `journal` j WHERE " + where + " ORDER BY j.`Date`, j.`id`;";
                try
                {
                    // The cost centre is read from the line's JSON. Invalid JSON gives an empty
                    // one.
                    await foreach (var x in PelbeVanDb.MySQLStreamAsync(sql, r => new TBJournal
                    {
                        JournalId = r.SafeStr("jvno"), _date = ReadDate(r, "Date") ?? DateTime.MinValue,
                        Debit = r.SafeDouble("Debit"), Credit = r.SafeDouble("Credit"), Memo = r.SafeStr("Memo"),
                        Particuler = r.SafeStr("Particuler"), Narration = r.SafeStr("Narration"), Acc = r.SafeStr("ParticulerId"),
                        Costcentre = JString(JsonOf(r.SafeStr("more")), "centres"),
                    }, "", p))
                    {
                        // The creation time is taken to be the journal date.
                        x.CreatedAt = x._date;
                        JournalData.Add(x);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().Debug(ex.Message, nameof(TBJournalList) + "." + nameof(LoadDetailedData));
                    return false;
                }
            }

            public partial class TBJournal
            {
                public string JournalId { get; set; } = "";
                public DateTime _date { get; set; }
                public DateTime? CreatedAt { get; set; }
                /// <summary>The account of the line and its debit and credit; Amt is debit less credit.</summary>
                public string Acc { get; set; } = "";
                public double Debit { get; set; }
                public double Credit { get; set; }
                /// <summary>
                /// Positive for a net debit and negative for a net credit, so Debit 0 and Credit
                /// 250 give −250.
                /// </summary>
                public double Amt => Debit - Credit;
                public string Particuler { get; set; } = "";
                public string Narration { get; set; } = "";
                public string Memo { get; set; } = "";
                public string Costcentre { get; set; } = "";

                public List<BookLine> ToBookAccounts()
                {
                    var lines = new List<BookLine>();
                    // A line posts only when it has an account and a non-zero side. Debit and
                    // credit are posted as given, so Credit 250 gives BookLine(Acc, 0, 250).
                    if (!string.IsNullOrEmpty(Acc) && (Math.Abs(Debit) > 0.0000001 || Math.Abs(Credit) > 0.0000001))
                        lines.Add(new BookLine(Acc, Debit, Credit));
                    return lines;
                }

                /// <summary>
                /// Builds the postings fresh and passes them, with the index, to PostLines.
                /// </summary>
                public void ToBookAccountsReadOnly(IDictionary<string, TBSingle> index) => PostLines(ToBookAccounts(), index);
            }
        }

        /// <summary>The productions read for a report.</summary>
        public partial class TBProductionList
        {
            /// <summary>
            /// One entry per preproduction row that passes the item filter, in date and then id
            /// order.
            /// </summary>
            public List<TBProduction> ProductionData { get; set; } = new();

            /// <summary>
            /// Reads the finished productions up to <paramref name="toDate"/> (from <paramref name="from"/>
            /// when given), each with its ingredients; <paramref name="uid"/> keeps those making or
            /// using that item. False when the read fails.
            /// </summary>
            public async Task<bool> LoadData(DateTime toDate, string uid = null, DateTime? from = null, OutletScope scope = OutletScope.Books)
            {
                // Clears so that a repeated load replaces the earlier result.
                ProductionData.Clear();
                var p = new Dictionary<string, object?> { ["@to"] = EndOfDay(toDate) };
                // COALESCE keeps rows with a NULL status while leaving out those marked 'Disable'.
                string where = " `date` <= @to AND COALESCE(`status`, '') != 'Disable' ";
                // A from of DateTime.MinValue means no lower bound. Otherwise its date part is
                // used, so the whole first day is included.
                if (from is DateTime f && f != DateTime.MinValue) { where += " AND `date` >= @from "; p["@from"] = f.Date; }
                // Only StockLocations scope filters, by the key of the JSON LocationId. Books
                // scope adds no outlet filter.
                if (scope == OutletScope.StockLocations) where += PelbeVanBranchScope.ReportStockLocAnd(LocKeySql("`moredetails`->>'$.LocationId'"));
                // Invalid JSON in moredetails becomes '{}'. Rows are sorted by date and then id.
                string sql = "SELECT `production_id`, `date`, `ItemIDPre`, `ItemNamePre`, `QuantityPre`, " +
                             "CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE '{}' END AS `more` FROM `preproduction` WHERE " + where + " ORDER BY `date`, `id`;";
                try
                {
                    await foreach (var x in PelbeVanDb.MySQLStreamAsync(sql, r =>
                    {
                        // The JSON carries the ingredient list and the stored buying total.
                        var o = JsonOf(r.SafeStr("more"));
                        var prod = new TBProduction
                        {
                            ProductionId = r.SafeStr("production_id"), _date = ReadDate(r, "date") ?? DateTime.MinValue,
                            UID = r.SafeStr("ItemIDPre"), Name = r.SafeStr("ItemNamePre"), Qty = ZendeRixHelper.ToDouble(r.SafeStr("QuantityPre")),
                        };
                        // Only a JSON array under "prePrd" is read as ingredients. Otherwise Data
                        // stays empty, and so does a null ToObject result.
                        if (o.SelectToken("prePrd") is Newtonsoft.Json.Linq.JArray list)
                            prod.Data = list.ToObject<List<TBProduction.TBPreproduction>>() ?? new();
                        // A stored non-zero BuyingTotal is kept as it is.
                        prod.BuyingTotal = JDouble(o, "BuyingTotal");
                        // Without one, the cost is the per-unit ingredient cost times the quantity
                        // made. Ingredients 2 at 10 and 0.5 at 40 give 40 per unit, and Qty 3
                        // gives 120.
                        if (prod.BuyingTotal == 0) prod.BuyingTotal = prod.Data.Sum(m => m.bp * m.qty) * prod.Qty;
                        return prod;
                    }, "", p))
                    {
                        // The item filter runs after the read because ingredients live in the
                        // JSON. A production is kept when it makes the item or uses it as an
                        // ingredient; the comparison is exact and case-sensitive.
                        if (!string.IsNullOrEmpty(uid) && x.UID != uid && !x.Data.Any(m => m.uid == uid)) continue;
                        ProductionData.Add(x);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().Debug(ex.Message, nameof(TBProductionList) + "." + nameof(LoadData));
                    return false;
                }
            }

            public partial class TBProduction
            {
                public string ProductionId { get; set; } = "";
                public DateTime _date { get; set; }
                /// <summary>The item made, how many, and the cost of its ingredients.</summary>
                public string UID { get; set; } = "";
                public string Name { get; set; } = "";
                public double Qty { get; set; }
                /// <summary>
                /// Either the stored total or the one worked out from the ingredients on load.
                /// </summary>
                public double BuyingTotal { get; set; }
                /// <summary>The ingredients per unit made.</summary>
                public List<TBPreproduction> Data { get; set; } = new();

                /// <summary>One ingredient of a production: the item, its quantity per unit made and its buying price.</summary>
                public class TBPreproduction
                {
                    public string uid { get; set; } = "";
                    public double qty { get; set; }
                    /// <summary>
                    /// Buying price per ingredient unit. Filled by ToObject from the matching
                    /// property of each prePrd entry.
                    /// </summary>
                    public double bp { get; set; }
                    /// <summary>Units of the ingredient per stock unit (1 when not packed).</summary>
                    public double bundle { get; set; } = 1;
                }
            }
        }

        /// <summary>
        /// What the outlet (branch) view of the stock needs: the location keys in the report's
        /// scope (Keys) and all known ones, and the stock documents up to the period end.
        /// </summary>
        private sealed class OutletStockData
        {
            /// <summary>
            /// The location keys in the report's scope. The empty key stands for the main stock.
            /// </summary>
            public HashSet<string> Keys { get; } = new(StringComparer.Ordinal);
            /// <summary>
            /// Every location key known anywhere. A key not in this set counts as the main stock in
            /// Ours.
            /// </summary>
            public HashSet<string> Known { get; } = new(StringComparer.Ordinal);
            public TBSalesList Sales { get; } = new();
            public TBPurchaseList Purchases { get; } = new();
            public TBProductionList Production { get; } = new();
            /// <summary>
            /// Kept apart from Production so that both production sets can be held at once.
            /// </summary>
            public TBProductionList OutletProduction { get; } = new();
            public List<TransferRow> Transfers { get; } = new();

            /// <summary>The location key is one of this outlet's (an unknown key counts as the main stock).</summary>
            public bool Ours(string key)
            {
                // A null key is treated as the empty main-stock key.
                key ??= "";
                // A key belongs to the outlet when it is in scope, or when it is unknown and the
                // main stock is in scope. With Keys {"", "A"} and Known {"A", "B"}, "A" and "X"
                // give true and "B" gives false.
                return Keys.Contains(key) || (!Known.Contains(key) && Keys.Contains(""));
            }
        }

        /// <summary>One stock transfer row as the outlet view reads it.</summary>
        public sealed class TransferRow
        {
            public TransferRow() { }

            /// <summary>
            /// Sets every property except Loc, which keeps its default of 0.
            /// </summary>
            public TransferRow(DateTime date, string uid, double qty, bool isIn, bool local, string thisKey, string otherKey, double bp, double tax)
            {
                Date = date; Uid = uid; Qty = qty; In = isIn; Local = local; ThisKey = thisKey; OtherKey = otherKey; RowBp = bp; RowTax = tax;
            }

            public DateTime Date { get; set; }
            public string Uid { get; set; } = "";
            public double Qty { get; set; }
            /// <summary>The row is the receiving end.</summary>
            public bool In { get; set; }
            /// <summary>The other end is one of the company's own locations.</summary>
            public bool Local { get; set; }
            /// <summary>
            /// Not set by either constructor.
            /// </summary>
            public int Loc { get; set; }
            /// <summary>The location keys of this end and of the other end.</summary>
            public string ThisKey { get; set; } = "";
            public string OtherKey { get; set; } = "";
            /// <summary>The buying price and tax rate the transfer carries.</summary>
            public double RowBp { get; set; }
            public double RowTax { get; set; }
            /// <summary>
            /// The same value as RowBp.
            /// </summary>
            public double Bp => RowBp;
        }

        /// <summary>A goods receipt line that puts stock in directly (GrnStockIn).</summary>
        public sealed record GrnStockLine(string Uid, DateTime Date, string InvNo, double Qty, string Loc);

        /// <summary>Stock in and out of an item per location, batch, variant and source document kind.</summary>
        public sealed class StockFlowRow
        {
            /// <summary>
            /// Each row totals the stock in and out for one combination of item, location, batch,
            /// variant and source kind.
            /// </summary>
            public string Uid { get; set; } = "";
            public string LocId { get; set; } = "";
            public string BatchNo { get; set; } = "";
            public string VariantId { get; set; } = "";
            public string Src { get; set; } = "";
            /// <summary>
            /// Quantities added to and taken from stock for that combination.
            /// </summary>
            public double StockIn { get; set; }
            public double StockOut { get; set; }
        }

        private sealed partial class CachedFilters
        {
            // Cached delegates of the account-statement builders (built on first use).
            public static Func<TBSalesList.TaxAgg, bool> serviceIsReturn, serviceIsNotReturn, saleIsReturn, saleIsNotReturn;
            /// <summary>
            /// Static, so they are shared by every caller. They stay null until assigned.
            /// </summary>
            public static Func<TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool> isPurchaseOrInterBranch, isPurchaseReturn;
            /// <summary>
            /// Per-line value selectors for transfer lines, shared like the filters above.
            /// </summary>
            public static Func<TBStockTransferList.TBStockTransfer.TBStockTransferItem, double> transferOpeningValue, transferDebitValue;
        }
    }
}
