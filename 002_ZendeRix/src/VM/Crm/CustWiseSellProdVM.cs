/*
 * Builds the customer-wise sales list. SearchAsync, exposed as the generated Search command,
 * assembles one SQL query from the date range, the optional customer, the search text and the
 * first ticked grouping box. It runs the query and copies each returned row into a SellProdModel
 * in SellprodModelList. The list is cleared only after the query returns, so a query that fails
 * leaves the previous rows and shows the error text.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Crm
{
    /// <summary>
    /// Customer-wise sales: the items sold to the customers (or to SelectCustomer) in a period, one
    /// row per bill line.
    /// </summary>
    public partial class CustWiseSellProdVM : ObservableObject
    {
        [ObservableProperty] public partial DateTime DateFrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;
        /// <summary>The customer the list is limited to; null lists every customer.</summary>
        [ObservableProperty] public partial CustomerModel? SelectCustomer { get; set; }
        /// <summary>Opens the page's column settings panel.</summary>
        [ObservableProperty] public partial bool IsColumnSettingsOpen { get; set; }

        /// <summary>The page's search text: part of an invoice number or a customer name.</summary>
        [ObservableProperty] public partial string SearchText { get; set; } = "";
        /// <summary>The page's grouping boxes: the first ticked of invoice, customer, date, item groups the rows (by bill unless changed).</summary>
        [ObservableProperty] public partial bool GroupInvoice { get; set; } = true;
        [ObservableProperty] public partial bool GroupCustomer { get; set; }
        [ObservableProperty] public partial bool GroupDate { get; set; }
        [ObservableProperty] public partial bool GroupItem { get; set; }

        /// <summary>
        /// Cleared and refilled in place on each search rather than replaced, so views bound to
        /// this collection keep working.
        /// </summary>
        public ObservableCollection<SellProdModel> SellprodModelList { get; set; } = new();

        /// <summary>Search: the sales of DateFrom..DateTo, of SelectCustomer (or all) and matching SearchText, into SellprodModelList.</summary>
        [RelayCommand]
        private async Task SearchAsync()
        {
            try
            {
                string where = "";
                // Grouping starts as by invoice, so even with no box ticked each row sums the
                // lines of one bill.
                string groupby = " GROUP BY `InvoiceNo` ";
                string itang = "";
                string whercus = "";
                // The customer is matched by name, not by id: @cus carries SelectCustomer's name
                // in lower case.
                if (SelectCustomer != null)
                {
                    whercus = " and CosName = @cus ";
                }
                // The search text matches anywhere in the invoice number or the lower-cased
                // customer name; @sear wraps the lower-cased text in %, so "inv12" becomes
                // "%inv12%".
                if (!string.IsNullOrEmpty(SearchText))
                {
                    where = " and (InvoiceNo like @sear or lower(`CosName`) like @sear) ";
                }
                // Only the first ticked box counts, in the order invoice, customer, date, item;
                // with GroupInvoice and GroupItem both ticked, the rows are still grouped by
                // invoice.
                if (GroupInvoice)
                {
                    groupby = " GROUP BY `InvoiceNo` ";
                }
                else if (GroupCustomer)
                {
                    groupby = " GROUP BY `CosName` ";
                }
                else if (GroupDate)
                {
                    groupby = " GROUP BY `Date` ";
                }
                else if (GroupItem)
                {
                    groupby = " GROUP BY `Item` ";
                    // Only item grouping adds the Item Name column; in the other modes that column
                    // is absent and Itemname stays empty.
                    itang = " Item as 'Item Name', ";
                }
                // The outer query numbers the rows with the session variable @a, which the joined
                // subquery resets to 0, after sorting by date and then by invoice number as a
                // number. Round-off, freight, agent commission, advance, UPI and card amounts come
                // from the bill's JSON in moredetails, joined on invoice number and mode. Disabled
                // bills are left out. Method joins the payment type and the amount paid that way,
                // separated by a line break.
                DataTable dt = await PelbeVanDb.MySQLSelectAdaAsync("SELECT  @a:=@a+1 AS 'Slno', x.* FROM (SELECT InvoiceNo, (case when json_valid(m.`moredetails`) then date_format(m.`moredetails`->>'$.Orderx.OrderDate','%d-%m-%Y') else null end) as 'OrderDate', " + itang + " DATE_FORMAT(`Date`,'%d/%m/%Y') as 'InvoiceDate', CosName as 'Customer', TRUNCATE(ROUND(sum(Total),2),2) as SubTotal, TRUNCATE(ROUND(sum(Total*s.Disc/100),2),2) as Discount, TRUNCATE(ROUND(sum(TaxAmd),2),2) as Taxamd, COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0) as RoundOff, REPLACE(FORMAT(sum(GTotal)+COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0),2), ',', '') as Total,  COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentCharge',0) as 'FreightCharge',ROUND(sum(GTotal)+COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentCharge',0)+COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0),2) as 'TotalWithFreight',COALESCE(m.`MoreDetails`->>'$.Shipmentx.AgentCom',0) as 'AgentCommission', Time, concat(`ccc`,'\\n',ROUND(IF(`ccc`='Card',ROUND(`cardpayment`,2),IF(`ccc`='UPI',ROUND(`cardpayment`,2),IF(`ccc`='Cash',SUM(`GTotal`)+COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0)+COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentCharge',0),IF(`ccc`='Credit',ROUND((SUM(`GTotal`)-`cardpayment`-`payment`),2),IF(`ccc`='Due',\r\n                    ROUND((SUM(`GTotal`)-`cardpayment`-`payment`),2),0))))),2) ) as 'Method', COALESCE(m.`MoreDetails`->>'$.Orderx.AdvanceAmount',0) as 'AdvanceAmount', payment as 'TenderCash',COALESCE(m.`MoreDetails`->>'$.PayX.TUPI',0) as 'UPI',COALESCE(m.`MoreDetails`->>'$.PayX.TCard',0) as 'Card',  `invoicetype` as 'Mode',  '' FROM  `sales_items` s\r\n                    LEFT OUTER JOIN moredetails  m on s.`InvoiceNo`=m.`RefNo` AND m.`mode` = s.`invoicetype` AND m.`Table`='sales_items' LEFT OUTER JOIN `items` i on i.UID=s.ItemID   where (  `Date`  between @datef and @datet) " + where + whercus + "  and `BillStatus` != 'Disable' " + groupby + " order by `Date`, CAST(InvoiceNo AS UNSIGNED )) x, (SELECT @a:= 0) AS a ", true, new Dictionary<string, object?>
                {
                    // Dates are passed as yyyy-MM-dd text, so only the calendar day of DateFrom
                    // and DateTo is used, and BETWEEN includes both ends.
                    ["@datef"] = DateFrom.ToString("yyyy-MM-dd"),
                    ["@datet"] = DateTo.ToString("yyyy-MM-dd"),
                    ["@cus"] = (SelectCustomer?.Name ?? "").ToLower(),
                    ["@sear"] = "%" + SearchText.ToLower() + "%",
                });
                // Col reads a column as invariant text and gives "" when the column is missing
                // from the result or the value is NULL, so the same mapping serves every grouping
                // mode.
                string Col(DataRow r, string c) => dt.Columns.Contains(c) && r[c] != DBNull.Value ? Convert.ToString(r[c], CultureInfo.InvariantCulture) ?? "" : "";
                // Num parses Col's text with invariant culture and falls back to 0: "12.50" gives
                // 12.5, while an empty or non-numeric value gives 0.
                double Num(DataRow r, string c) => double.TryParse(Col(r, c), NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? d : 0;
                // Cleared here, after the query has returned, so a query error keeps the old rows
                // on screen.
                SellprodModelList.Clear();
                foreach (DataRow r in dt.Rows)
                {
                    // The two dates are parsed in the formats the query writes them: InvoiceDate
                    // as dd/MM/yyyy, falling back to default(DateTime), and OrderDate as
                    // dd-MM-yyyy, falling back to null.
                    SellprodModelList.Add(new SellProdModel
                    {
                        Slno = (int)Num(r, "Slno"),
                        Itemname = Col(r, "Item Name"),
                        Customer = Col(r, "Customer"),
                        InvoiceDate = DateTime.TryParseExact(Col(r, "InvoiceDate"), "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime inv) ? inv : default,
                        InvoiceNo = Col(r, "InvoiceNo"),
                        Mode = Col(r, "Mode"),
                        OrderDate = DateTime.TryParseExact(Col(r, "OrderDate"), "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime ord) ? ord : null,
                        AdvanceAmount = Num(r, "AdvanceAmount"),
                        AgentCommission = Num(r, "AgentCommission"),
                        SubTotal = Num(r, "SubTotal"),
                        Taxamd = Num(r, "Taxamd"),
                        Discount = Num(r, "Discount"),
                        RoundOff = Num(r, "RoundOff"),
                        FreightCharge = Num(r, "FreightCharge"),
                        Method = Col(r, "Method"),
                        TenderCash = Num(r, "TenderCash"),
                        CARD = Num(r, "Card"),
                        Time = Col(r, "Time"),
                        UPI = Num(r, "UPI"),
                        Total = Num(r, "Total"),
                        TotalWithFreight = Num(r, "TotalWithFreight"),
                    });
                }
            }
            catch (Exception exc)
            {
                // Any failure, in the query or in the mapping, is shown as a message instead of
                // leaving the command.
                MessageBox2.GetService().ShowE(exc.Message);
            }
        }

        /// <summary>
        /// One grouped result row. With the default invoice grouping it stands for a whole bill,
        /// with its amounts summed over the bill's lines.
        /// </summary>
        public class SellProdModel
        {
            public int Slno { get; set; }
            public string Itemname { get; set; } = "";
            public double Qty { get; set; }
            public string Customer { get; set; } = "";
            public DateTime InvoiceDate { get; set; }
            public string InvoiceNo { get; set; } = "";
            public string Mode { get; set; } = "";
            /// <summary>
            /// Nullable because the query yields NULL when moredetails is not valid JSON, and an
            /// unparsable date text also leaves it null.
            /// </summary>
            public DateTime? OrderDate { get; set; }
            public double AdvanceAmount { get; set; }
            public double AgentCommission { get; set; }
            public double SubTotal { get; set; }
            public double Taxamd { get; set; }
            public double Discount { get; set; }
            public double RoundOff { get; set; }
            public double FreightCharge { get; set; }
            public string Method { get; set; } = "";
            public double TenderCash { get; set; }
            public double CARD { get; set; }
            public string Time { get; set; } = "";
            public double UPI { get; set; }
            public double Total { get; set; }
            public double TotalWithFreight { get; set; }
        }
    }
}
