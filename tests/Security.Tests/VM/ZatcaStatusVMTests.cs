/*
 * Checks that ZatcaStatusVM.LoadZatcaList keeps a bill's date under a month-first culture. One
 * bill is seeded in sales_items with a moredetails row, and the current cultures are switched to
 * en-US. The list is then loaded for that single day, the bill's Date is compared, and the
 * cultures are restored afterwards.
 */
using System.Globalization;
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.VM;

namespace Security.Tests.VM;

/// <summary>ZATCA: the status list reads each bill's day whatever the machine's date order.</summary>
[Collection("db")]
public class ZatcaStatusVMTests
{
    public ZatcaStatusVMTests(DbFixture db) { }

    [Fact]
    public async Task Month_first_machine_lists_a_bill_of_the_14th_with_its_date()
    {
        VmDb.Screen();
        await VmDb.Tables("sales_items", "inventory", "moredetails", "customer");
        string no = "ZS-" + Guid.NewGuid().ToString("N")[..6];
        Assert.True(await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`GTotal`,`Date`,`InvoiceNo`,`invoicetype`,`moredetails`) VALUES ('1001','Blue pen',1,50,50,'2037-12-14',@no,'Bill1','{}');" +
            "INSERT INTO `moredetails` (`MoreDetails`,`Table`,`mode`,`RefNo`) VALUES ('{}','sales_items','Bill1',@no);",
            new Dictionary<string, object?> { ["@no"] = no }));

        var (culture, uiCulture) = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
        // Day 14 cannot be read as a month, so reading the date with day and month swapped would
        // not give the same date back.
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        try
        {
            var vm = new ZatcaStatusVM { DateFrom = new DateTime(2037, 12, 14), DateTo = new DateTime(2037, 12, 14) };
            await vm.LoadZatcaList();
            Assert.Equal(new DateTime(2037, 12, 14), vm.ZatcaStatusMainList.Single(x => x.InvoiceNo == no).Date);
        }
        finally
        {
            (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (culture, uiCulture);
        }
    }
}
