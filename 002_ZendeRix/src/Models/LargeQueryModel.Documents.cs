using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel
    {
        /// <summary>One posting a document makes: the account and the amount on its debit or credit side.</summary>
        public readonly record struct BookLine(string AccId, double Debit, double Credit);

        /// <summary>Posts <paramref name="lines"/> into the rows of <paramref name="index"/>; a line whose account has no row goes to the suspense row when there is one.</summary>
        private static void PostLines(IEnumerable<BookLine> lines, IDictionary<string, TBSingle> index)
        {
            foreach (var l in lines)
            {
                if (string.IsNullOrEmpty(l.AccId)) continue;
                if (!index.TryGetValue(l.AccId, out var row) && !index.TryGetValue("Suspense_999", out row)) continue;
                row.Debit += l.Debit;
                row.Credit += l.Credit;
            }
        }

        /// <summary>
        /// What one document puts on <paramref name="accId"/>: the posting runs on a private index
        /// holding only that account (with <paramref name="known"/>, every key of it too, so a
        /// posting to an account outside it shows on the suspense account), and its row is read.
        /// </summary>
        private static (double, double) Probe(string accId, Dictionary<string, TBSingle> known, Action<IDictionary<string, TBSingle>> post)
        {
            var index = known != null ? new Dictionary<string, TBSingle>(known, StringComparer.Ordinal) : new Dictionary<string, TBSingle>(StringComparer.Ordinal);
            var row = new TBSingle { AccID = accId };
            index[accId] = row;
            post(index);
            return (row.Debit, row.Credit);
        }

        /// <summary>The tax accounts of a taxed amount: GST split into CGST/SGST or IGST, else VAT; cess apart. Output (OP) for sales, input (IP) for purchases.</summary>
        private static IEnumerable<(string AccId, double Amount)> TaxAccounts(string side, double taxable, double taxPer, double cgst, double sgst, double igst, double cess)
        {
            static string R(double rate) => rate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            if (igst != 0) yield return ($"{side}IGST{R(igst)}", taxable * igst / 100);
            else if (cgst != 0 || sgst != 0)
            {
                if (cgst != 0) yield return ($"{side}CGST{R(cgst)}", taxable * cgst / 100);
                if (sgst != 0) yield return ($"{side}SGST{R(sgst)}", taxable * sgst / 100);
            }
            else if (taxPer != 0) yield return ($"{side}VAT{R(taxPer)}", taxable * taxPer / 100);
            if (cess != 0) yield return ($"{side}CESS{R(cess)}", taxable * cess / 100);
        }

        private static string CostcentreFilter(string costcentre, string column)
            => string.IsNullOrWhiteSpace(costcentre) ? "" : $" AND COALESCE({column}, '') IN ({costcentre}) ";

        private static DateTime? ReadDate(MySqlConnector.MySqlDataReader r, string column)
        {
            int i = r.GetOrdinal(column);
            if (r.IsDBNull(i)) return null;
            try { return r.GetDateTime(i); } catch { return null; }
        }

        /// <summary>The sales documents (bills and returns) read for a report, with their lines.</summary>
        public partial class TBSalesList
        {
            public List<TBSalesInvoice> SalesData { get; set; } = new();

            /// <summary>Every line of every bill read.</summary>
            public IEnumerable<TBSalesInvoice.TBSaleItem> AllItems => SalesData.SelectMany(x => x.Data);
            public List<TBSalesInvoice> AllInvoices => SalesData;
            /// <summary>The lines that move stock (goods and the ingredients they use).</summary>
            public IEnumerable<TBSalesInvoice.TBSaleItem> StockLines => AllItems.Where(x => x.salesitems_more != null);

            /// <summary>The tax of the bills: one row per bill and tax rate.</summary>
            public List<TaxAgg> TaxAggregates { get; set; } = new();

            /// <summary>
            /// Reads the bills up to <paramref name="toDate"/> (from <paramref name="from"/> when given)
            /// with their lines and the bill's details; <paramref name="accId"/> keeps the bills of
            /// that customer (not for a virtual account), <paramref name="uid"/> the lines of that
            /// item, <paramref name="costcentre"/> (a quoted list) the bills of those cost centres.
            /// <paramref name="extraWhere"/> is added to the WHERE as given (aliases s = sales_items,
            /// m = the bill's moredetails row). False when the read fails.
            /// </summary>
            public async Task<bool> LoadDetailedData(DateTime toDate, string accId = "", string uid = "", string costcentre = "",
                bool isVirtualAccount = false, OutletScope scope = OutletScope.Books, DateTime? from = null, bool throwOnError = false, string extraWhere = "")
            {
                SalesData.Clear();
                TaxAggregates.Clear();
                var p = new Dictionary<string, object?> { ["@to"] = toDate == DateTime.MaxValue ? toDate : toDate.Date.AddDays(1).AddTicks(-1) };
                string where = " s.`BillStatus` != 'Disable' AND s.`Date` <= @to ";
                if (from is DateTime f && f != DateTime.MinValue) { where += " AND s.`Date` >= @from "; p["@from"] = f.Date; }
                if (!string.IsNullOrEmpty(accId) && !isVirtualAccount && !IsBuiltInAccount(accId)) { where += " AND s.`Cosid` = @acc "; p["@acc"] = accId; }
                if (!string.IsNullOrEmpty(uid)) { where += " AND s.`ItemID` = @uid "; p["@uid"] = uid; }
                where += CostcentreFilter(costcentre, "m.`MoreDetails`->>'$.Orderx.cost_center'");
                where += scope switch
                {
                    OutletScope.Books => PelbeVanBranchScope.ReportAnd("s.`outlet_id`"),
                    OutletScope.StockLocations => PelbeVanBranchScope.ReportStockLocAnd(LocKeySql("s.`moredetails`->>'$.LocationId'")),
                    _ => " ",
                };
                where += extraWhere ?? "";
                string sql = "SELECT s.`InvoiceNo`, s.`invoicetype`, s.`Cosid`, s.`Date`, s.`Time`, s.`ItemID`, s.`Item`, s.`Qty`, s.`Bundle`, s.`Price`, s.`GTotal`, s.`TaxAmd`, " +
                             "s.`Vat`, s.`CGST`, s.`SGST`, s.`IGST`, s.`cess`, s.`ccc`, " +
                             "CASE WHEN JSON_VALID(s.`moredetails`) THEN s.`moredetails` ELSE '{}' END AS `lineMore`, " +
                             "CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails` ELSE '{}' END AS `billMore` " +
                             "FROM `sales_items` s LEFT JOIN `moredetails` m ON m.`id` = (SELECT MAX(mm.`id`) FROM `moredetails` mm WHERE mm.`Table` = 'sales_items' AND mm.`RefNo` = s.`InvoiceNo`) " +
                             "WHERE " + where + " ORDER BY s.`Date`, s.`InvoiceNo`;";
                try
                {
                    var bills = new Dictionary<(string, string), TBSalesInvoice>();
                    await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql, r => new
                    {
                        InvoiceNo = r.SafeStr("InvoiceNo"),
                        Type = r.SafeStr("invoicetype"),
                        CosId = r.SafeStr("Cosid"),
                        Date = ReadDate(r, "Date") ?? DateTime.MinValue,
                        Time = r.SafeStr("Time"),
                        Uid = r.SafeStr("ItemID"),
                        Name = r.SafeStr("Item"),
                        Qty = r.SafeDouble("Qty"),
                        Bundle = r.SafeDouble("Bundle"),
                        Price = r.SafeDouble("Price"),
                        GTotal = r.SafeDouble("GTotal"),
                        Tax = r.SafeDouble("TaxAmd"),
                        Vat = r.SafeDouble("Vat"),
                        Cgst = r.SafeDouble("CGST"),
                        Sgst = r.SafeDouble("SGST"),
                        Igst = r.SafeDouble("IGST"),
                        Cess = ZendeRixHelper.ToDouble(r.SafeStr("cess")),
                        Ccc = r.SafeStr("ccc"),
                        LineMore = r.SafeStr("lineMore"),
                        BillMore = r.SafeStr("billMore"),
                    }, "", p))
                    {
                        var key = (row.InvoiceNo, row.Type);
                        if (!bills.TryGetValue(key, out var bill))
                        {
                            bill = new TBSalesInvoice
                            {
                                InvoiceNo = row.InvoiceNo, InvoiceType = row.Type, CosId = row.CosId, _date = row.Date, ccc = row.Ccc,
                                CreatedAt = DateTime.TryParse(row.Date.ToString("yyyy-MM-dd") + " " + row.Time, out var at) ? at : row.Date,
                            };
                            bill.ReadBillDetails(row.BillMore);
                            bills[key] = bill;
                            SalesData.Add(bill);
                        }
                        var more = JsonConvert.DeserializeObject<SalesMoreDetails>(row.LineMore, ZendeRixHelper.JsonSettings) ?? new SalesMoreDetails();
                        double taxable = row.GTotal - row.Tax;
                        double cessAmt = taxable * row.Cess / 100;
                        bill.Data.Add(new TBSalesInvoice.TBSaleItem
                        {
                            InvoiceNo = row.InvoiceNo, _date = row.Date, IsReturn = bill.IsReturn, UID = row.Uid, Name = row.Name,
                            Qty = row.Qty, Bundle = row.Bundle == 0 ? 1 : row.Bundle, Price = row.Price,
                            GTotal = row.GTotal, Taxable = taxable, TaxAmt = row.Tax,
                            TaxPer = row.Vat, CGST = row.Cgst, SGST = row.Sgst, IGST = row.Igst, Cess = row.Cess, CessAmt = cessAmt,
                            salesitems_more = more,
                        });
                    }
                    foreach (var bill in SalesData)
                        foreach (var g in bill.Data.GroupBy(x => (x.TaxPer, x.CGST, x.SGST, x.IGST, x.Cess)))
                            TaxAggregates.Add(new TaxAgg
                            {
                                InvoiceNo = bill.InvoiceNo, CosId = bill.CosId, _date = bill._date, IsReturn = bill.IsReturn,
                                TaxPer = g.Key.TaxPer, CGST = g.Key.CGST, SGST = g.Key.SGST, IGST = g.Key.IGST, Cess = g.Key.Cess,
                                Taxable = g.Sum(x => x.Taxable), CessAmt = g.Sum(x => x.CessAmt),
                                TaxAmtWithoutCess = g.Sum(x => x.TaxAmt) - g.Sum(x => x.CessAmt),
                            });
                    return true;
                }
                catch (Exception ex)
                {
                    if (throwOnError) throw;
                    MessageBox2.GetService().Debug(ex.Message, nameof(TBSalesList) + "." + nameof(LoadDetailedData));
                    return false;
                }
            }

            public partial class TBSalesInvoice
            {
                public string InvoiceNo { get; set; } = "";
                /// <summary>The bill's mode as saved (Bill1, PayLater, Return ...).</summary>
                public string InvoiceType { get; set; } = "";
                public string CosId { get; set; } = "";
                public DateTime _date { get; set; }
                public DateTime? CreatedAt { get; set; }
                /// <summary>The payment method (Cash, Card, UPI, Credit, Due ...).</summary>
                public string ccc { get; set; } = "";
                public bool IsReturn => string.Equals(InvoiceType, "Return", StringComparison.OrdinalIgnoreCase);
                public List<TBSaleItem> Data { get; set; } = new();
                public List<TBSaleItem> SalesItems => Data;

                /// <summary>Bill totals: the lines' value with and without tax, tax and cess.</summary>
                public double GTotal => Data.Sum(x => x.GTotal);
                public double Taxable => Data.Sum(x => x.Taxable);
                public double TaxAmt => Data.Sum(x => x.TaxAmt) - CessAmt;
                public double CessAmt => Data.Sum(x => x.CessAmt);

                /// <summary>The bill's details: charges, round off, card fee, discount, cost centre, pay-later settlement.</summary>
                public double Shipping { get; set; }
                public double PackingCharge { get; set; }
                public double RoundOff { get; set; }
                public double CardFee { get; set; }
                public double TotalDiscount { get; set; }
                /// <summary>The bill's remarks.</summary>
                public string Additional { get; set; } = "";
                public string Costcentre { get; set; } = "";
                public DateTime? PayLaterSettledOn { get; set; }

                internal void ReadBillDetails(string json)
                {
                    if (!ZendeRixHelper.IsValidJson(json)) return;
                    var o = Newtonsoft.Json.Linq.JObject.Parse(json);
                    double D(string path) => ZendeRixHelper.ToDouble(o.SelectToken(path)?.ToString() ?? "");
                    Shipping = D("Shipmentx.ShipmentCharge");
                    CardFee = D("Shipmentx.cardFeeAmt");
                    RoundOff = D("Shipmentx.roundoff");
                    PackingCharge = D("Orderx.PackingCharge");
                    TotalDiscount = D("Orderx.TotalDiscount");
                    Additional = o.SelectToken("Orderx.Remarks")?.ToString() ?? "";
                    Costcentre = o.SelectToken("Orderx.cost_center")?.ToString() ?? "";
                    if (DateTime.TryParse(o.SelectToken("Orderx.PayLaterSettledOn")?.ToString() ?? "", out var settled)) PayLaterSettledOn = settled;
                }

                /// <summary>
                /// The postings of the bill: the customer (a walk-in bill the pay-later or cash
                /// account) for the bill value, sales of goods or services by tax rate, the output
                /// taxes and cess, charges, card fee, discount and round off; a return the other way.
                /// </summary>
                public List<BookLine> ToBookAccounts()
                {
                    var lines = new List<BookLine>();
                    int sign = IsReturn ? -1 : 1;
                    void Dr(string acc, double amt) { if (Math.Abs(amt) > 0.0000001) lines.Add(sign * amt >= 0 ? new BookLine(acc, sign * amt, 0) : new BookLine(acc, 0, -sign * amt)); }
                    void Cr(string acc, double amt) => Dr(acc, -amt);

                    string party = !string.IsNullOrEmpty(CosId) ? CosId
                        : string.Equals(InvoiceType, "PayLater", StringComparison.OrdinalIgnoreCase) ? "PayLaterWalkIn_999" : "Cash_999";
                    Dr(party, GTotal + Shipping + PackingCharge + CardFee + RoundOff - TotalDiscount);
                    foreach (var line in Data)
                    {
                        bool service = line.salesitems_more != null && ItemsTypeHelper.IsServiceType(line.salesitems_more.porc);
                        double rate = line.IGST != 0 ? line.IGST : line.CGST + line.SGST != 0 ? line.CGST + line.SGST : line.TaxPer;
                        Cr((service ? "TaxService_" : "TaxSale_") + rate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "_999", line.Taxable);
                        foreach (var (acc, amt) in TaxAccounts("OP", line.Taxable, line.TaxPer, line.CGST, line.SGST, line.IGST, line.Cess))
                            Cr(acc, amt);
                    }
                    Cr("ShippingChargesSales_999", Shipping);
                    Cr("PackingChargesSales_999", PackingCharge);
                    Cr("CardFee_999", CardFee);
                    Dr("DiscountAllowedSales_999", TotalDiscount);
                    Cr("SalesRoundoff_999", RoundOff);
                    return lines;
                }

                public void ToBookAccountsReadOnly(IDictionary<string, TBSingle> index) => PostLines(ToBookAccounts(), index);

                public partial class TBSaleItem
                {
                    public string InvoiceNo { get; set; } = "";
                    public DateTime _date { get; set; }
                    public bool IsReturn { get; set; }
                    public string UID { get; set; } = "";
                    public string Name { get; set; } = "";
                    public double Qty { get; set; }
                    public double Bundle { get; set; } = 1;
                    public double Price { get; set; }
                    /// <summary>The line value with tax, without tax, and its tax (cess included).</summary>
                    public double GTotal { get; set; }
                    public double Taxable { get; set; }
                    public double TaxAmt { get; set; }
                    /// <summary>Tax rates: VAT/total rate, the GST parts and cess.</summary>
                    public double TaxPer { get; set; }
                    public double CGST { get; set; }
                    public double SGST { get; set; }
                    public double IGST { get; set; }
                    public double Cess { get; set; }
                    public double CessAmt { get; set; }
                    /// <summary>The line's tax by part (GST split or the whole tax without cess).</summary>
                    public double TaxAmtWithoutCess => TaxAmt - CessAmt;
                    public double IGSTAmt => IGST != 0 ? TaxAmtWithoutCess : 0;
                    public double CGSTAmt => IGST == 0 && CGST + SGST != 0 ? TaxAmtWithoutCess * CGST / (CGST + SGST) : 0;
                    public double SGSTAmt => IGST == 0 && CGST + SGST != 0 ? TaxAmtWithoutCess * SGST / (CGST + SGST) : 0;
                    /// <summary>The line's details (item kind, location, variant, ingredients used).</summary>
                    public SalesMoreDetails salesitems_more { get; set; } = new();
                }
            }

            /// <summary>The tax of the bills by rate (one row per bill and rate).</summary>
            public partial class TaxAgg
            {
                public string InvoiceNo { get; set; } = "";
                public string CosId { get; set; } = "";
                public DateTime _date { get; set; }
                public bool IsReturn { get; set; }
                public double TaxPer { get; set; }
                public double CGST { get; set; }
                public double SGST { get; set; }
                public double IGST { get; set; }
                public double Cess { get; set; }
                public double Taxable { get; set; }
                public double TaxAmtWithoutCess { get; set; }
                public double CessAmt { get; set; }
            }
        }
    }
}
