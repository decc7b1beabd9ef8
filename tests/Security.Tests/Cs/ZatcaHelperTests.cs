/*
 * Builds the UBL XML for a sale seeded straight into sales_items and checks what
 * ZatcaHelper.InvoiceToXml returns. The sale has two lines under a unique invoice number. The test
 * parses the XML with the UBL aggregate and basic component namespaces and compares the ID, the
 * UUID, the type code and its name attribute, the VAT of each line, and the tax-exclusive and
 * payable totals. The hash must be the Base64 SHA-256 of the XML text's UTF-8 bytes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;

namespace Security.Tests.Cs;

/// <summary>
/// ZATCA: the ZATCA window turns a saved sale into its UBL invoice XML with hash (the local
/// part; clearing/reporting at the portal is a stand-in and not tested).
/// </summary>
[Collection("db")]
public class ZatcaHelperTests
{
    public ZatcaHelperTests(DbFixture db) { }

    [Fact]
    public async Task Saved_simplified_sale_becomes_a_tax_invoice_with_its_lines_vat_and_hash()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("sales_items", "pelbevan_pref", "customer", "moredetails", "acctransaction");
        string no = "Z-" + Guid.NewGuid().ToString("N")[..6];
        // Net amounts are 2 × 50 = 100 for the first line and 10.01 for the second, both at 15
        // percent VAT.
        Assert.True(await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`Vat`,`TaxAmd`,`GTotal`,`Date`,`InvoiceNo`,`invoicetype`,`moredetails`) VALUES " +
            "('1001','Blue pen',2,50,15,15,115,CURDATE(),@no,'Bill1','{}'),('1002','Ink',1,10.01,15,1.5,11.51,CURDATE(),@no,'Bill1','{}');",
            new Dictionary<string, object?> { ["@no"] = no }));

        var props = await ZatcaHelper.InvoiceToXml(no, BillMode.Unknown);

        Assert.True(props.InvoiceXml.Length > 0, screen.ToString());
        XNamespace cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        XNamespace cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        var x = XDocument.Parse(props.InvoiceXml).Root!;
        Assert.Equal(no, x.Element(cbc + "ID")!.Value);
        Assert.Equal(props.UUID, x.Element(cbc + "UUID")!.Value);
        var type = x.Element(cbc + "InvoiceTypeCode")!;
        Assert.Equal(("388", "0200000"), (type.Value, type.Attribute("name")!.Value));
        // Each line's VAT is taken on its net rounded to 2 places: 100 -> 15.00, 10.01 -> 1.50 (1.5015).
        Assert.Equal(new[] { "15.00", "1.50" }, x.Elements(cac + "InvoiceLine").Select(l => l.Element(cac + "TaxTotal")!.Element(cbc + "TaxAmount")!.Value));
        var total = x.Element(cac + "LegalMonetaryTotal")!;
        // Tax-exclusive is 100 + 10.01 = 110.01; payable adds the rounded VAT 15.00 + 1.50 to give
        // 126.51.
        Assert.Equal(("110.01", "126.51"), (total.Element(cbc + "TaxExclusiveAmount")!.Value, total.Element(cbc + "PayableAmount")!.Value));
        // The hash is taken over the exact XML string returned, so any change to the text after
        // hashing would break this match.
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(props.InvoiceXml))), props.InvoiceHash);
    }
}
