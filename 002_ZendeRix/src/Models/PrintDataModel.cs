using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// The data of a sales-bill print: the record cursor of the running print pass and the sales
    /// print model (PrintDesignModel._PrintDataTablelList.sales) whose rows the templates read by
    /// field name (dt "1" lines, "2" totals, "3" tax per rate, "4" party).
    /// </summary>
    public static class PrintDataModel
    {
        /// <summary>Index of the next record row a record layout prints; every render sets it to 0 first.</summary>
        public static int cx = 0;

        /// <summary>
        /// A sales bill made ready for printing. dt1 holds the bill's lines, dt2 its totals (null
        /// until a bill is loaded), dt3 the tax per tax rate and dt4 the customer. Loading also
        /// fills the shipment, order and payment details of PrintDesignModel._PrintDataTablelList
        /// from the bill's moredetails row.
        /// </summary>
        public class SalesPrintModel : IDisposable
        {
            public List<SalesDt1Model> dt1 { get; set; } = new();
            public SalesDt2Model? dt2 { get; set; }
            public List<SalesDt3Model> dt3 { get; set; } = new();
            public SalesDt4Model dt4 { get; set; } = new();

            /// <summary>Loads a saved bill from its own table and number (the invoice's Table and InvoiceNo).</summary>
            public Task LoadSalesDt(InvoiceMainDatas invoice, bool printerd)
                => LoadSalesDt(invoice?.Table ?? "sales_items", invoice?.InvoiceNo ?? "", printerd);

            /// <summary>
            /// Loads bill <paramref name="invoiceNo"/> of <paramref name="table"/> (sales_items,
            /// sales_items_temp, orders ...). <paramref name="lineFilter"/> is an SQL condition
            /// starting with AND that narrows the lines; <paramref name="printerd"/> marks the
            /// print of an edited bill (dt2.Edited). A bill without lines leaves dt1 empty.
            /// <paramref name="invoiceType"/> (when given) takes only the lines of that invoicetype,
            /// and the details row of that mode first, as a bill and a return can share a number.
            /// </summary>
            public async Task LoadSalesDt(string table, string invoiceNo, bool printerd, string? lineFilter = null, string? invoiceType = null)
            {
                Dispose();
                table = CheckedTableName(table);
                var p = new Dictionary<string, object?> { ["@inv"] = invoiceNo ?? "", ["@type"] = invoiceType ?? "" };
                string ofType = string.IsNullOrEmpty(invoiceType) ? "" : " AND s.`invoicetype` = @type";

                DataTable lines = await PelbeVanDb.MySQLSelectAdaAsync(
                    $"SELECT s.*, i.`Category` AS 'Cate', i.`porc` AS 'PorcItem' FROM `{table}` s " +
                    "LEFT OUTER JOIN `items` i ON i.`UID` = s.`ItemID` " +
                    $"WHERE s.`InvoiceNo` = @inv{ofType} {lineFilter ?? ""} ORDER BY s.`slno`;", true, p);
                foreach (DataRow row in lines.Rows)
                {
                    var line = FromRow<SalesDt1Model>(row);
                    line.index = dt1.Count;
                    dt1.Add(line);
                }

                // The more-details row of a running order is kept under sales_items.
                string moreTable = table == "sales_items_temp" ? "sales_items" : table;
                InvMoreDetails more = new();
                string moreJson = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `MoreDetails` FROM `moredetails` WHERE `Table` = @t AND `RefNo` = @inv ORDER BY `mode` = @type DESC LIMIT 1;",
                    new Dictionary<string, object?> { ["@t"] = moreTable, ["@inv"] = invoiceNo ?? "", ["@type"] = invoiceType ?? "" });
                if (ZendeRixHelper.IsValidJson(moreJson))
                    more = JsonConvert.DeserializeObject<InvMoreDetails>(moreJson) ?? new InvMoreDetails();
                more.Shipmentx ??= new Shipment();
                more.Orderx ??= new OrderT();
                PrintBulid.ApplyPurchaseBillMore(more);
                if (more.PayX != null)
                    PrintDesignModel._PrintDataTablelList._PayT = more.PayX;

                if (dt1.Count == 0) return;

                dt2 = SalesDt2Model.FromLines(dt1, more.Shipmentx.ShipmentCharge, printerd);
                dt3 = SalesDt3Model.FromLines(dt1);
                dt4 = await SalesDt4Model.LoadAsync(dt1[0].Cosid);
            }

            public void Dispose()
            {
                dt1 = new();
                dt2 = null;
                dt3 = new();
                dt4 = new();
            }

            /// <summary>Bill tables are named by the program itself; anything but letters, digits and _ is refused.</summary>
            static string CheckedTableName(string table)
            {
                table = string.IsNullOrWhiteSpace(table) ? "sales_items" : table.Trim();
                if (!table.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
                    throw new ArgumentException("Not a bill table: " + table);
                return table;
            }
        }

        /// <summary>Copies each column of <paramref name="row"/> into the writable property of the same name (any case).</summary>
        static T FromRow<T>(DataRow row) where T : new()
        {
            var target = new T();
            foreach (DataColumn col in row.Table.Columns)
            {
                var prop = typeof(T).GetProperty(col.ColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop == null || !prop.CanWrite) continue;
                object? value = row[col];
                if (value == null || value is DBNull) continue;
                prop.SetValue(target, ConvertTo(value, prop.PropertyType));
            }
            return target;
        }

        static object? ConvertTo(object value, Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(string))
                return value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
            if (t == typeof(double)) return ZendeRixHelper.ToDouble(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (t == typeof(int)) return (int)ZendeRixHelper.ToDouble(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (t == typeof(bool)) return value is bool b ? b : Convert.ToString(value) is "1" or "True" or "true";
            if (t == typeof(DateTime))
                return value is DateTime dt ? dt : DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : (object?)null;
            if (t == typeof(ItemsType)) return ParseItemsType(Convert.ToString(value, CultureInfo.InvariantCulture));
            return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }

        /// <summary>items.porc holds the type by name or by number; blank or unknown is goods.</summary>
        static ItemsType ParseItemsType(string? porc)
        {
            porc = (porc ?? "").Trim();
            if (int.TryParse(porc, out int n) && Enum.IsDefined(typeof(ItemsType), n)) return (ItemsType)n;
            return Enum.TryParse(porc, true, out ItemsType type) && Enum.IsDefined(type) ? type : ItemsType.goods;
        }

        /// <summary>MySQL ROUND: halves go away from zero.</summary>
        static double Round(double v, int digits = 0) => Math.Round(v, digits, MidpointRounding.AwayFromZero);

        /// <summary>One line of the bill: the columns of its sales row plus the figures worked out from them.</summary>
        public class SalesDt1Model
        {
            /// <summary>Position of the line in dt1.</summary>
            public int index { get; set; }
            public int slno { get; set; }
            public string ItemID { get; set; } = "";
            public string Item { get; set; } = "";
            public double Qty { get; set; }
            public double Price { get; set; }
            public double Disc { get; set; }
            public double GTotal { get; set; }
            public DateTime? Date { get; set; }
            public string InvoiceNo { get; set; } = "";
            public string CosName { get; set; } = "";
            public string Cosid { get; set; } = "";
            public double Wholesale { get; set; }
            public double Total { get; set; }
            public string invoicetype { get; set; } = "";
            public double RetunAmt { get; set; }
            public string Biller { get; set; } = "";
            public string BillStatus { get; set; } = "";
            public string Cashier { get; set; } = "";
            public int invvid { get; set; }
            public string Time { get; set; } = "";
            public double Vat { get; set; }
            public double Bundle { get; set; }
            public string Qtyin { get; set; } = "";
            public string Tx { get; set; } = "";
            public string AgentId { get; set; } = "";
            public int id { get; set; }
            public int InvoiceNo1 { get; set; }
            public double payment { get; set; }
            public double TaxAmd { get; set; }
            public double cashback { get; set; }
            public string ccc { get; set; } = "";
            public string code { get; set; } = "";
            public double cusProfit { get; set; }
            public string card { get; set; } = "";
            public double cardpayment { get; set; }
            public string cusother { get; set; } = "";
            public double mrp { get; set; }
            public double CGST { get; set; }
            public string cusstate { get; set; } = "";
            public double IGST { get; set; }
            public double SGST { get; set; }
            public string cusgst { get; set; } = "";
            public string Alias { get; set; } = "";
            public string agent { get; set; } = "";
            public string refinvoice { get; set; } = "";
            public double advpayment { get; set; }
            public double Oldcredit { get; set; }
            public string cess { get; set; } = "";
            public string moredetails { get; set; } = "{}";
            public string Ref { get; set; } = "";
            /// <summary>The item's category (items.Category).</summary>
            public string Cate { get; set; } = "";
            /// <summary>The item's type (items.porc).</summary>
            public ItemsType PorcItem { get; set; } = ItemsType.goods;

            /// <summary>A bill marked Disable or Cancelled prints as cancelled.</summary>
            public bool Cancelled => string.Equals(BillStatus, "Disable", StringComparison.OrdinalIgnoreCase)
                                     || string.Equals(BillStatus, "Cancelled", StringComparison.OrdinalIgnoreCase);
            public string datef => Date?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "";
            public double PriceD => Price * Disc / 100;
            public double TotalD => Total * Disc / 100;
            public double PriceWithTax => Price + Price * Vat / 100;
            public double PriceW => PriceWithTax;
            public double PriceAfterDisc => PriceWithTax - PriceWithTax * Disc / 100;
            public double GTotalWithTax => PriceWithTax * Qty;
            public double Gtotal1 => Total + TaxAmd;
            /// <summary>Cartons: Qty / Bundle (0 when the bundle size is 0).</summary>
            public double CtnQty => Bundle == 0 ? 0 : Qty / Bundle;
            /// <summary>The time as "9.05 pm".</summary>
            public string Timex => DateTime.TryParseExact(Time ?? "", new[] { "H:mm", "H:mm:ss", "HH:mm", "HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
                ? t.ToString("h.mm tt", CultureInfo.InvariantCulture).ToLowerInvariant() : "";
            public string Description => More?["descri"]?.ToString() ?? "";
            public string nick => More?["nick"]?.ToString() ?? "";
            /// <summary>The add-on descriptions of the line (moredetails SCat[*].Desc), joined by ", ".</summary>
            public string Addons => More?["SCat"] is JArray scat
                ? string.Join(", ", scat.Select(a => a?["Desc"]?.ToString() ?? "").Where(a => a.Length > 0)) : "";
            /// <summary>Local thumbnail of the item's picture; PrefetchItemThumbsAsync must have run for the bill's items.</summary>
            public string ItemThumbPath => _thumbs.TryGetValue(ItemID ?? "", out var path) ? path ?? "" : "";

            JObject? _more;
            string? _moreSource;
            JObject? More
            {
                get
                {
                    if (!ReferenceEquals(_moreSource, moredetails))
                    {
                        _moreSource = moredetails;
                        try { _more = ZendeRixHelper.IsValidJson(moredetails) ? JToken.Parse(moredetails) as JObject : null; }
                        catch { _more = null; }
                    }
                    return _more;
                }
            }

            static readonly ConcurrentDictionary<string, string?> _thumbs = new(StringComparer.Ordinal);

            /// <summary>
            /// Finds the picture file of each item not looked up yet (items.moredetails $.img.Fname
            /// under LocalApplicationData/PelbeVan/pics) and keeps the path of those that exist.
            /// </summary>
            public static async Task PrefetchItemThumbsAsync(IEnumerable<string> itemIds)
            {
                var missing = itemIds.Where(i => !string.IsNullOrEmpty(i) && !_thumbs.ContainsKey(i)).Distinct().ToList();
                if (missing.Count == 0) return;
                var p = new Dictionary<string, object?>();
                for (int i = 0; i < missing.Count; i++) p["@u" + i] = missing[i];
                var found = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT `UID`, COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.img.Fname' END, '') AS 'Fname' FROM `items` " +
                    "WHERE `UID` IN (" + string.Join(",", p.Keys) + ");",
                    r => (Uid: r.SafeStr("UID"), Fname: r.SafeStr("Fname")), "", p);
                var byUid = found.GroupBy(f => f.Uid).ToDictionary(g => g.Key, g => g.First().Fname);
                string pics = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan", "pics");
                foreach (var uid in missing)
                {
                    string? path = null;
                    if (byUid.TryGetValue(uid, out var fname) && !string.IsNullOrWhiteSpace(fname) && fname != "null")
                    {
                        var full = Path.Combine(pics, fname);
                        if (File.Exists(full)) path = full;
                    }
                    _thumbs[uid] = path;
                }
            }
        }

        /// <summary>The totals of the bill, worked out from its lines.</summary>
        public class SalesDt2Model
        {
            public double GTotalSum { get; set; }
            public double GTotalSumShipment { get; set; }
            public double MrpSum { get; set; }
            public double GTotalWithTax { get; set; }
            /// <summary>The sum of the line totals each rounded to a whole number.</summary>
            public double GTotalSumR { get; set; }
            public double MrpDiscount { get; set; }
            public int TotalItemCount { get; set; }
            public double RoundOff { get; set; }
            public double ttl { get; set; }
            public double PriceAfterDiscTotal { get; set; }
            public double SumTotalW { get; set; }
            public double DiscoundSum { get; set; }
            public double TotalSGST { get; set; }
            public double TotalCGST { get; set; }
            public double TotalIGST { get; set; }
            public double DiscoundSum2 { get; set; }
            public double TaxableAmount { get; set; }
            public double TaxSum { get; set; }
            public double Oldcredit { get; set; }
            /// <summary>Old credit less what this bill left unpaid.</summary>
            public double Oldcredit1 { get; set; }
            /// <summary>Paid (cash) less the bill total.</summary>
            public double Balance { get; set; }
            /// <summary>The text of the simplified-invoice QR code.</summary>
            public string QRSA { get; set; } = "";
            public double TQty { get; set; }
            public bool Cancelled { get; set; }
            /// <summary>The bill is printed again after an edit.</summary>
            public bool Edited { get; set; }

            public static SalesDt2Model FromLines(List<SalesDt1Model> lines, double shipmentCharge, bool edited)
            {
                var first = lines[0];
                double gtotal = lines.Sum(l => l.GTotal);
                double gtotalR = lines.Sum(l => Round(l.GTotal));
                double tax = lines.Sum(l => l.TaxAmd);
                var m = new SalesDt2Model
                {
                    GTotalSum = gtotal,
                    GTotalSumShipment = gtotal + shipmentCharge,
                    MrpSum = lines.Sum(l => l.mrp * l.Bundle),
                    GTotalWithTax = lines.Sum(l => l.GTotalWithTax),
                    GTotalSumR = gtotalR,
                    MrpDiscount = lines.Sum(l => l.mrp * l.Bundle) - gtotal,
                    TotalItemCount = lines.Count,
                    RoundOff = gtotal - gtotalR,
                    ttl = lines.Sum(l => l.Total),
                    PriceAfterDiscTotal = lines.Sum(l => l.PriceAfterDisc),
                    SumTotalW = lines.Sum(l => l.Total + l.TaxAmd),
                    DiscoundSum = lines.Sum(l => l.TotalD),
                    // The tax splits by the first line, as the bill is either intra- or inter-state.
                    TotalSGST = first.SGST > 0 ? Round(tax / 2, 2) : 0,
                    TotalCGST = first.CGST > 0 ? Round(tax / 2, 2) : 0,
                    TotalIGST = first.IGST > 0 ? Round(tax, 2) : 0,
                    DiscoundSum2 = lines.Sum(l => l.GTotalWithTax * l.Disc / 100),
                    TaxableAmount = lines.Sum(l => l.Total - l.TotalD),
                    TaxSum = Round(tax, 2),
                    Oldcredit = first.Oldcredit,
                    Oldcredit1 = Round(first.Oldcredit + Math.Min(0, gtotal - (first.payment + first.cardpayment)), 2),
                    Balance = Round(first.payment - gtotal, 2),
                    TQty = lines.Sum(l => l.Qty),
                    Cancelled = first.Cancelled,
                    Edited = edited
                };
                m.QRSA = "Shop Name: " + (SettingsModel._PelbevanSet.ShopName ?? "") +
                         "VAT No: " + (SettingsModel._PelbevanSet.TIN ?? "") +
                         " Invoice No: " + first.InvoiceNo +
                         " Date: " + first.datef + " " + first.Time +
                         " Taxble Amount: " + (gtotal - tax).ToString(CultureInfo.InvariantCulture) +
                         " Tax Amount: " + m.TaxSum.ToString(CultureInfo.InvariantCulture) +
                         " Total Amount: " + gtotal.ToString(CultureInfo.InvariantCulture);
                return m;
            }
        }

        /// <summary>The tax of the bill at one tax rate.</summary>
        public class SalesDt3Model
        {
            public double Vat { get; set; }
            /// <summary>Half the rate (the CGST or SGST rate).</summary>
            public double VATx { get; set; }
            public double TotalTaxAmd { get; set; }
            /// <summary>Half the tax, rounded to 2 places.</summary>
            public double GSTx { get; set; }
            public double CGST { get; set; }
            public double SGST { get; set; }
            public double IGST { get; set; }
            public double Taxable { get; set; }

            /// <summary>One row per tax rate, in the order the rates first occur on the bill.</summary>
            public static List<SalesDt3Model> FromLines(List<SalesDt1Model> lines)
                => lines.GroupBy(l => l.Vat).Select(g => new SalesDt3Model
                {
                    Vat = g.Key,
                    VATx = Round(g.Key / 2, 2),
                    TotalTaxAmd = g.Sum(l => l.TaxAmd),
                    GSTx = Round(g.Sum(l => l.TaxAmd) / 2, 2),
                    CGST = g.Sum(l => l.TaxAmd) / 2,
                    SGST = g.Sum(l => l.TaxAmd) / 2,
                    IGST = g.Sum(l => l.IGST),
                    Taxable = g.Sum(l => l.Total)
                }).ToList();
        }

        /// <summary>The customer of the bill (customer row), with its points and account balance.</summary>
        public class SalesDt4Model
        {
            public string id { get; set; } = "";
            /// <summary>customer.slno</summary>
            public int idd { get; set; }
            public string Name { get; set; } = "";
            public string address { get; set; } = "";
            public string code { get; set; } = "";
            public double Credit { get; set; }
            public DateTime? DueDate { get; set; }
            public string Giftcard { get; set; } = "";
            public string MobNo { get; set; } = "";
            public string UID { get; set; } = "";
            public string place { get; set; } = "";
            public string group { get; set; } = "";
            public string state { get; set; } = "";
            public string GSTIN { get; set; } = "";
            public string statecode { get; set; } = "";
            public double opening { get; set; }
            public DateTime? openingDate { get; set; }
            public string status { get; set; } = "";
            public string moredetails { get; set; } = "{}";
            /// <summary>The customer's point balance, read through pointSQL when first printed (0 = not read yet).</summary>
            public double Point { get; set; }
            /// <summary>The points total kept on the customer row.</summary>
            public double TotalPoint { get; set; }
            /// <summary>The query of the point balance (sum of the customer's customerpoint rows).</summary>
            public string pointSQL { get; set; } = "";
            public double AccBal { get; set; }
            public bool AccBalLoaded { get; set; }

            /// <summary>The customer of id <paramref name="cusId"/>; an empty one when there is none.</summary>
            public static async Task<SalesDt4Model> LoadAsync(string? cusId)
            {
                if (string.IsNullOrWhiteSpace(cusId)) return new SalesDt4Model();
                DataTable t = await PelbeVanDb.MySQLSelectAdaAsync(
                    "SELECT `id`, `slno` AS 'idd', `Name`, `address`, `code`, `Credit`, `DueDate`, `Giftcard`, `MobNo`, `UID`, `place`, `group`, `state`, " +
                    "`GSTIN`, `statecode`, `Point` AS 'TotalPoint', `opening`, `openingDate`, `status`, `moredetails` FROM `customer` WHERE `id` = @c LIMIT 1;",
                    true, new Dictionary<string, object?> { ["@c"] = cusId });
                if (t.Rows.Count == 0) return new SalesDt4Model();
                var m = FromRow<SalesDt4Model>(t.Rows[0]);
                // The query runs as plain text (PelbeVanDb.MySQLStringAsync(pointSQL)), so the id is escaped into it.
                m.pointSQL = "SELECT round(sum(`amount`)) as 'point' FROM `customerpoint` where `cusid`= '" + PelbeVanDb.MEs(m.id) + "';";
                return m;
            }
        }
    }
}
