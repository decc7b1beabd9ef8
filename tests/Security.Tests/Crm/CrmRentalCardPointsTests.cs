/*
 * Desk billing tests for rental items and loyalty cards. RentalBill seeds a counter prefix with
 * its numbers and adds customer RN-1. It bills one rental item at 900, lets the caller change the
 * line before payment, saves through TradeSaveBtn and waits for success. RentalOutList opens the
 * Rental Out list, waits for its first load, then reloads it as the Refresh button does. The card
 * test checks that a card holder's bill writes a points row carrying the card number.
 */
using System.Reflection;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Sales;
using static ZendeRix.Models.ItemsModel;

namespace Security.Tests.Crm;

/// <summary>Customers, complaints, job cards, bookings and rentals.</summary>
[Collection("db")]
public class CrmRentalCardPointsTests
{
    public CrmRentalCardPointsTests(DbFixture db) { }

    /// <summary>A rental item billed on the desk for a customer: picked, its rental period set (when given), then saved.</summary>
    private static async Task<InvoiceMainDatas> RentalBill(string counter, int next, Action<InvoiceMainDatas>? period = null)
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "orders", "estimate", "customer", "accounts", "customerpoint");
        SettingsModel._PelbevanSet.CounterPref = counter;
        PelbevanPref._accessLimit.sales.invPay = true;
        // The counter's numbers come from next. For next 900, invoiceno is 900, ReturnNo is 950
        // and InvoiceNoc is 900.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno` WHERE `global_pref`=@c; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`,`ReturnNo`,`InvoiceNoc`) VALUES (@c, @n, @n + 50, @n);" +
            "INSERT IGNORE INTO `customer` (`id`,`Name`,`MobNo`,`DueDate`,`openingDate`,`moredetails`) VALUES ('RN-1','Vela Events','9000000091',CURRENT_DATE,CURRENT_DATE,'{}');",
            new Dictionary<string, object?> { ["@c"] = counter, ["@n"] = next });
        // Customers are loaded after the insert, so the list that SelectCustomer searches can hold
        // RN-1.
        await PelbeVanInvoiceHelper.LoadAllCustomer();

        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
        await PelbeVanInvoiceHelper.SelectCustomer(inv, "RN-1");
        inv._InvoiceData.qty = 1;
        // UID and code are built from next, for example R900, so each test bills its own item.
        await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(inv, false, new ItemsMain { UID = "R" + next, Name = "Sound system", code = "R" + next, SellingPrice = 900, porc = ItemsType.Rental });
        await PelbeVanInvoiceHelper.InvoiceDataToList(inv);
        // The optional change runs once the line is in Data and before the payment total is taken,
        // so a changed period can feed into the total.
        period?.Invoke(inv);
        PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
        inv.invPay.invTotal = inv.totalSumRound;
        inv.invPay.CalcTotalBalance();
        inv.TradeSaveBtn.Execute(null);
        // Execute on the command returns nothing, so InvoiceSaveSuccess is polled and then
        // asserted with the screen's text.
        await VmDb.Until(() => Task.FromResult(inv.InvoiceSaveSuccess));
        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
        return inv;
    }

    private static async Task<RentalOutListVM> RentalOutList()
    {
        var vm = new RentalOutListVM(); // Rental Out list page
        // The page starts loading on construction; LoadAsync is only called once that load has
        // finished.
        await VmDb.Until(() => Task.FromResult(!vm.IsLoading));
        await vm.LoadAsync(); // Refresh
        return vm;
    }

    [Fact]
    public async Task Rental_item_billed_on_the_desk_is_in_the_rental_out_list()
    {
        var inv = await RentalBill("RN", 900);

        // The rental is found by its invoice number together with the customer name shown on its
        // group.
        Assert.Contains((await RentalOutList()).Groups, g => g.InvoiceNo == inv.InvoiceNo && g.CustomerName == "Vela Events");
    }

    [Fact]
    public async Task Rental_period_set_on_the_bill_shows_its_units_in_the_rental_out_list()
    {
        var inv = await RentalBill("RU", 920, bill =>
        {
            // The period dialog works on the bill's single line and on the bill itself.
            var period = new RentalPeriodEditVM(bill.Data.Single(), bill); // the line's rental period dialog
            period.RentUnits = 3;
            // Done is non-public, so it is invoked by reflection to apply the 3 units to the line.
            typeof(RentalPeriodEditVM).GetMethod("Done", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(period, null); // Done
        });

        Assert.Equal(3, (await RentalOutList()).Rows.Single(r => r.InvoiceNo == inv.InvoiceNo).RentUnits);
    }

    [Fact]
    public async Task A_card_holder_picked_on_the_bill_earns_the_points_on_the_card()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "customer", "accounts", "customerpoint");
        SettingsModel._PelbevanSet.CounterPref = "LY";
        // LY-1 carries UID LC-77, the card number the points row must record.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno` WHERE `global_pref`='LY'; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`) VALUES ('LY', 940);" +
            "INSERT IGNORE INTO `customer` (`id`,`Name`,`MobNo`,`UID`,`DueDate`,`openingDate`,`moredetails`) VALUES ('LY-1','Asha Card','9000000094','LC-77',CURRENT_DATE,CURRENT_DATE,'{}');");
        var points = PelbevanPref._SalesPoint;
        PelbevanPref._SalesPoint = new SalesPoint { isActive = true, PointSlab = 100 };
        try
        {
            var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
            await PelbeVanInvoiceHelper.SelectCustomer(inv, "LY-1");
            inv.Data.Add(new InvoiceData { uid = "9401", Name = "Kettle", Code = "K1", qty = 1, price = 500 });
            inv.inputchenge();
            PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
            inv.invPay.invTotal = inv.totalSumRound;
            inv.invPay.CalcTotalBalance();
            await PelbeVanInvoiceHelper.PaySaveInvoice(inv, false, BillMode.Bill1);
            Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
            // ROUND(amount) gives 500 / 100 = 5 for the 500 Kettle line at slab 100, joined with
            // the card number LC-77.
            Assert.Equal("5|LC-77", await VmDb.Str("SELECT CONCAT(ROUND(`amount`), '|', `giftcardno`) FROM `customerpoint` WHERE `cusid` = 'LY-1';"));
        }
        finally { PelbevanPref._SalesPoint = points; }
    }
}
