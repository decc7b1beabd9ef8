/*
 * These tests build one running order that has a voided line and check that three private
 * PwaApiServer paths (the kiosk table state, order cancel and bill payment check) count only the
 * kept line: 105 rather than 305. The tests reach those methods by reflection. RunningOrder is the
 * setup they share, and each test calls it first. It gives every call a new order number, so tests
 * in the shared "db" collection never read each other's rows.
 */
using System.Reflection;
using Newtonsoft.Json.Linq;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Helper;

namespace Security.Tests.Restaurant;

/// <summary>The amounts the PWA API reports for a running order (kiosk table screen, cancel, bill check).</summary>
[Collection("db")]
public class PwaOrderAmountsTests
{
    public PwaOrderAmountsTests(DbFixture db) { }

    /// <summary>
    /// The methods under test are private and static. If one of them becomes public or an instance
    /// method, GetMethod returns null and the Invoke in Call throws a NullReferenceException.
    /// </summary>
    private static readonly BindingFlags Private = BindingFlags.Static | BindingFlags.NonPublic;

    /// <summary>
    /// Invokes with a null target because the methods are static, then casts the result to T. For
    /// async methods T is the Task type, which the caller awaits. A name with more than one
    /// matching overload makes GetMethod throw AmbiguousMatchException.
    /// </summary>
    private static T Call<T>(string method, params object?[] args) =>
        (T)typeof(PwaApiServer).GetMethod(method, Private)!.Invoke(null, args)!;

    /// <summary>
    /// A dine-in order at floor 1, table T5: a kept tea (105 with 5 tax, 10 discount) and a coffee an
    /// edit voided (200).
    /// </summary>
    private static async Task<string> RunningOrder()
    {
        await VmDb.Tables("orders", "moredetails", "items", "poslog", "staff_register", "login", "pelbevan_pref");
        // The program's update adds these to every table.
        await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `orders` ADD COLUMN IF NOT EXISTS `created_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP, " +
            "ADD COLUMN IF NOT EXISTS `updated_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP;");
        // "K" plus six hex characters gives each call its own InvoiceNo.
        string no = "K" + Guid.NewGuid().ToString("N")[..6];
        // The tea row has GTotal 105 and TaxAmd 5. The coffee row's refinvoice 'delete1' is what
        // sets it apart as voided. The moredetails row holds the order's Orderx with status Open,
        // floor 1 and table T5, which the kiosk lookup and status check read.
        Assert.True(await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `orders` (`slno`,`ItemID`,`Item`,`Qty`,`Price`,`Vat`,`Disc`,`GTotal`,`TaxAmd`,`InvoiceNo`,`invoicetype`,`refinvoice`,`Date`,`datep`,`moredetails`) VALUES " +
            "(1,'I1','Tea',1,100,5,10,105,5,@no,'RunningOrder','',CURDATE(),CURDATE(),'{}'), " +
            "(2,'I2','Coffee',1,200,0,0,200,0,@no,'RunningOrder','delete1',CURDATE(),CURDATE(),'{}'); " +
            "INSERT INTO `moredetails` (`Table`,`RefNo`,`mode`,`MoreDetails`) VALUES ('orders',@no,'RunningOrder'," +
            "'{\"Orderx\":{\"status\":\"Open\",\"Flr\":\"1\",\"BookingTables\":[\"T5\"],\"History\":[]}}');",
            new Dictionary<string, object?> { ["@no"] = no }));
        return no;
    }

    [Fact]
    public async Task The_kiosk_table_screen_shows_the_running_orders_status_items_total_and_tax()
    {
        string no = await RunningOrder();
        var kioskType = typeof(PwaApiServer).GetNestedType("KioskIdentity", BindingFlags.NonPublic)!;
        // The "1:T5" argument names the same floor and table as the seeded Orderx (Flr "1",
        // BookingTables T5), so the kiosk resolves to this order.
        var kiosk = Activator.CreateInstance(kioskType, "1", "Kiosk", "table", "1:T5", 1);

        // KioskTableState returns an HTTP-style status code and a JSON body, which the asserts
        // below take apart.
        var (code, json) = await Call<Task<(int, string)>>("KioskTableState", kiosk);

        Assert.Equal(200, code);
        var order = JObject.Parse(json)["order"]!;
        Assert.Equal(no, (string?)order["id"]);
        Assert.Equal(5, (double)order["vat"]!);
        // The rest of the screen: the order's status, its total and the items still on it.
        Assert.Equal("Open", (string?)order["status"]);
        // 105 is the tea alone. Counting the voided coffee would give 305.
        Assert.Equal(105, (double)order["total"]!);
        // Only the tea is listed, so the coffee's 'delete1' line is left off the screen.
        var item = Assert.Single((JArray)order["items"]!);
        Assert.Equal("Tea", (string?)item["item"]);
        Assert.Equal(1, (double)item["qty"]!);
    }

    [Fact]
    public async Task Cancelling_an_edited_order_logs_only_the_items_still_on_it()
    {
        string no = await RunningOrder();

        // "left" and "Ann" show up in the log text checked below as the reason and the user.
        await Call<Task>("CancelOrderDb", no, "left", "1", "Ann");

        // The logged amount is 105, the kept tea alone, and not 305.
        Assert.Equal(no + " amount : 105 (left) by Ann",
            await VmDb.Str("SELECT `invoice` FROM `poslog` WHERE `work`='Order Cancel' AND `invoice` LIKE CONCAT(@no, '%');", ("@no", no)));
    }

    [Fact]
    public async Task A_split_that_covers_the_items_still_on_an_edited_order_settles_it()
    {
        string no = await RunningOrder();
        // A single cash line of 105 matches the kept tea exactly.
        var split = new PwaApiServer.BillPaymentDetails { Lines = { new PwaApiServer.BillPaymentLine { Method = "cash", Amount = 105 } } };

        // A null result means the check found nothing wrong. If the voided coffee were counted,
        // 105 would fall short of 305.
        Assert.Null(await Call<Task<string?>>("ValidateBillPaymentAsync", no, "part", split, "orders"));
    }
}
