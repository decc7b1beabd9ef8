/*
 * Checks that the GST view-model's search sorts one period's sales rows into GSTR-1 sections. Each
 * test inserts `sales_items` rows straight into the database, under a random invoice-number
 * prefix, sets FromDate and ToDate to one month and awaits SearchAsync. The assertions then read
 * the sections from vm.Gst and from the credit-note lists. Whether a sale counts as registered
 * depends on Cosid: the first test inserts a customer with a GSTIN, the others leave Cosid empty.
 */
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.VM.Finance;

namespace Security.Tests.VM;

/// <summary>
/// GST: the GST File Generator window's search builds the GSTR-1 sections from the saved
/// sales of the period. Portal uploads (e-invoice IRN, e-way bill) are stand-ins and not tested.
/// </summary>
[Collection("db")]
public class GstFileGeneratorVMTests
{
    public GstFileGeneratorVMTests(DbFixture db) { }

    [Fact]
    public async Task Period_sales_go_to_b2b_b2cl_b2cs_and_credit_notes_disabled_bills_to_none()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("sales_items", "customer", "inventory");
        // k is six hex characters from a new GUID. It makes the invoice numbers and the customer
        // id unique, so rows from other runs do not match the single-entry asserts.
        string k = Guid.NewGuid().ToString("N")[..6], c = "G" + k;
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `customer` (`id`,`Name`,`GSTIN`,`statecode`,`DueDate`,`openingDate`,`moredetails`) VALUES (@c,'Kiran Traders','29ABCDE1234F1Z5','29','2033-01-01','2033-01-01','{}');" +
            "INSERT INTO `sales_items` (`InvoiceNo`,`Cosid`,`Item`,`ItemID`,`Qty`,`Price`,`Vat`,`IGST`,`CGST`,`SGST`,`TaxAmd`,`GTotal`,`invoicetype`,`BillStatus`,`Date`,`moredetails`) VALUES " +
            "(CONCAT(@k,'-1'),@c,'Drill','D1',2,500,18,18,0,0,180,1180,'Bill1','','2033-11-05','{}')," +          // registered: B2B
            "(CONCAT(@k,'-2'),'','Pen','P1',1,100,5,0,2.5,2.5,5,105,'Bill1','','2033-11-06','{}')," +            // unregistered, small: B2CS
            "(CONCAT(@k,'-3'),'','Lathe','L1',1,300000,0,0,0,0,0,300000,'Bill1','','2033-11-07','{}')," +      // unregistered, above 250000: B2CL
            "(CONCAT(@k,'-4'),@c,'Drill','D1',1,500,18,18,0,0,90,590,'Disable','Disable','2033-11-08','{}')," + // disabled: nowhere
            "(CONCAT(@k,'-R'),@c,'Drill','D1',-1,100,18,18,0,0,-18,-118,'Return','','2033-11-09','{}');",       // return: CDNR
            new Dictionary<string, object?> { ["@k"] = k, ["@c"] = c });

        var vm = new GstFileGeneratorVM { FromDate = new DateTime(2033, 11, 1), ToDate = new DateTime(2033, 11, 30) };
        await vm.SearchAsync();

        // fp is the filing period: the From month followed by the four-digit year, with no
        // separator.
        Assert.Equal("112033", vm.Gst.fp);
        var b2b = Assert.Single(vm.Gst.b2b);
        Assert.Equal("29ABCDE1234F1Z5", b2b.ctin);
        var inv = Assert.Single(b2b.inv);
        Assert.Equal((k + "-1", 1180d, "29"), (inv.inum, inv.val, inv.pos));
        var itm = Assert.Single(inv.itms).itm_det;
        // For the registered bill, the taxable value is 2 times 500, which is 1000. IGST at 18% of
        // that is 180, the same as TaxAmd, and no CGST is reported.
        Assert.Equal((18d, 1000d, 180d, 0d), (itm.rt, itm.txval, itm.iamt, itm.camt));

        // The unregistered bill of 300000 is above 250000, so it goes to B2CL by itself. The 105
        // bill goes to B2CS. The disabled row shows up in no section.
        Assert.Equal(k + "-3", Assert.Single(Assert.Single(vm.Gst.b2cl).inv).inum);
        var b2cs = Assert.Single(vm.Gst.b2cs);
        // The small intrastate sale is reported at its rate: taxable 100, with 5% split into 2.5
        // CGST and 2.5 SGST, and no IGST.
        Assert.Equal((5d, 100d, 2.5d, 2.5d, 0d), (b2cs.rt, b2cs.txval, b2cs.camt, b2cs.samt, b2cs.iamt));
        Assert.Equal(k + "-R", Assert.Single(vm.CdnrList).inum);
        Assert.True(screen.Said.Count == 0, screen.ToString());
    }

    [Fact]
    public async Task Unregistered_return_goes_to_cdnur()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("sales_items", "customer", "inventory");
        string k = Guid.NewGuid().ToString("N")[..6];
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `sales_items` (`InvoiceNo`,`Cosid`,`Item`,`ItemID`,`Qty`,`Price`,`Vat`,`IGST`,`CGST`,`SGST`,`TaxAmd`,`GTotal`,`invoicetype`,`BillStatus`,`Date`,`moredetails`) VALUES " +
            "(CONCAT(@k,'-R'),'','Pen','P1',-1,100,5,0,2.5,2.5,-5,-105,'Return','','2033-11-09','{}');",
            new Dictionary<string, object?> { ["@k"] = k });

        var vm = new GstFileGeneratorVM { FromDate = new DateTime(2033, 11, 1), ToDate = new DateTime(2033, 11, 30) };
        await vm.SearchAsync();

        // A return with no customer lands in CdnurList, not CdnrList.
        var cdnur = Assert.Single(vm.CdnurList);
        // The row was stored with qty -1 and total -105, yet the credit note reports rate 5 and
        // taxable 100 as positive amounts.
        Assert.Equal((5d, 100d), (cdnur.Rate, cdnur.TaxableAmt));
        Assert.True(screen.Said.Count == 0, screen.ToString());
    }
}
