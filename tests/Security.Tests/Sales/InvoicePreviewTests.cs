/*
 * Tests two preview actions against the test database. Preview builds the view model with every
 * power on, pins the saved invoice number and table, and loads it, so each test first saves a real
 * bill. The first test disables a cash bill from the preview and checks its status and stock. The
 * second sets the static pending-return settings, opens a late rental in the preview, marks it
 * returned and follows its penalty into the returned list.
 */
using System.Reflection;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using ZendeRix.VM;
using ZendeRix.VM.Sales;
using static ZendeRix.Models.ItemsModel;

namespace Security.Tests.Sales;

/// <summary>The invoice preview's buttons, and Mark Returned (the rental return) through it.</summary>
[Collection("db")]
public class InvoicePreviewTests
{
    public InvoicePreviewTests(DbFixture db) { }

    /// <summary>The preview window as its code-behind opens it (OpenInvPreview: every power given).</summary>
    private static async Task<InvoicePreviewVM> Preview(string invoiceNo, Action? reload = null)
    {
        // ReloadFn lets a test observe when the preview asks its owner to reload.
        var vm = new InvoicePreviewVM { BillMode = BillMode.Bill1, EditPower = true, DisablePower = true, SplitPower = true, ReloadFn = reload };
        vm.SetPreviewInvoiceNo(invoiceNo);
        vm.InvoiceMain.PinExistingInvoiceNo = true;
        // The number and table are set on the inner invoice data before LoadInitialize reads the
        // bill.
        vm.InvoiceMain.InvoiceNo = invoiceNo;
        vm.InvoiceMain.InvoiceNoTemp = invoiceNo;
        vm.InvoiceMain.Table = "sales_items";
        await vm.LoadInitialize();
        return vm;
    }

    [Fact]
    public async Task Disable_in_the_invoice_preview_disables_the_bill_and_gives_back_its_stock()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog");
        SettingsModel._PelbevanSet.CounterPref = "P38";
        // Stock for uid 3807 starts at 20 in and 6 out, so the bill of 4 should raise stock_out to
        // 10 and disabling it should bring it back to 6.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno` WHERE `global_pref`='P38'; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`) VALUES ('P38', 380);" +
            "INSERT INTO `stock_available` (`uid`,`loc_id`,`variant_id`,`batch_id`,`stock_in`,`stock_out`) VALUES ('3807','','','',20,6);");
        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
        inv.Data.Add(new InvoiceData { uid = "3807", Name = "Stapler", Code = "S7", qty = 4, price = 40 });
        inv.inputchenge();
        PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
        inv.invPay.invTotal = inv.totalSumRound;
        inv.invPay.CalcTotalBalance();
        await PelbeVanInvoiceHelper.PaySaveInvoice(inv, false, BillMode.Bill1);
        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
        Assert.Equal("10", await VmDb.Str("SELECT `stock_out` + 0 FROM `stock_available` WHERE `uid` = '3807';"));

        bool reopened = false;
        var preview = await Preview(inv.InvoiceNo, () => reopened = true);
        await VmDb.Run(preview, "DisableClick"); // Disable (DisableBtn)

        // The reload callback firing shows the preview handed control back to its owner after the
        // disable.
        Assert.True(reopened);
        // MAX collapses the bill's rows to one status, and the subquery adds the stock in the same
        // result, so Disable and 6 mean the 4 units went back.
        Assert.Equal("Disable|6", await VmDb.Str(
            "SELECT CONCAT(MAX(s.`BillStatus`), '|', (SELECT `stock_out` + 0 FROM `stock_available` WHERE `uid` = '3807')) FROM `sales_items` s WHERE s.`InvoiceNo` = @no;",
            ("@no", inv.InvoiceNo)));
    }

    [Fact]
    public async Task Mark_returned_in_the_preview_returns_a_late_rental_with_its_penalty_out_of_the_rental_out_list()
    {
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "orders", "estimate", "customer", "accounts", "customerpoint", "items");
        SettingsModel._PelbevanSet.CounterPref = "T38";
        PelbevanPref._accessLimit.sales.invPay = true;
        // The rental item's moredetails set a fixed exceed penalty of 75, which both the preview's
        // TotalPenalty and the returned list are expected to show.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno` WHERE `global_pref`='T38'; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`,`ReturnNo`,`InvoiceNoc`) VALUES ('T38', 3800, 3850, 3800);" +
            "INSERT IGNORE INTO `customer` (`id`,`Name`,`MobNo`,`DueDate`,`openingDate`,`moredetails`) VALUES ('TN-38','Kiran Tents','9000000038',CURRENT_DATE,CURRENT_DATE,'{}');" +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`SellingPrice`,`porc`,`moredetails`) VALUES ('T3801','Tent','NOS',500,'Rental','{\"Rent\":{\"ExceedPenaltyMode\":\"Fixed\",\"ExceedPenaltyAmount\":75}}');");
        await PelbeVanInvoiceHelper.LoadAllCustomer();
        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
        await PelbeVanInvoiceHelper.SelectCustomer(inv, "TN-38");
        inv._InvoiceData.qty = 1;
        await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(inv, false, new ItemsMain { UID = "T3801", Name = "Tent", code = "T3801", SellingPrice = 500, porc = ItemsType.Rental });
        await PelbeVanInvoiceHelper.InvoiceDataToList(inv);
        var period = new RentalPeriodEditVM(inv.Data.Single(), inv); // the line's rental period dialog: 2 days from 4 days ago
        // Two units starting four days ago end two days ago, so the rental is overdue when it is
        // returned and the fixed 75 applies.
        period.RentStart = DateTime.Today.AddDays(-4);
        period.RentUnits = 2;
        // Done is private, so reflection calls it as the dialog's OK would, applying the period to
        // the line.
        typeof(RentalPeriodEditVM).GetMethod("Done", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(period, null);
        PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
        inv.invPay.invTotal = inv.totalSumRound;
        inv.invPay.CalcTotalBalance();
        inv.TradeSaveBtn.Execute(null);
        await VmDb.Until(() => Task.FromResult(inv.InvoiceSaveSuccess));
        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());

        // A null FromDate leaves the date filter off so the bill just saved is listed, and the
        // wait lets the first load finish before the preview opens.
        var outList = new RentalOutListVM { FromDate = null };
        await VmDb.Until(() => Task.FromResult(!outList.IsLoading));
        // These static settings are read when the preview opens, so they are set before Preview is
        // called, and the callback reloads the out list once the return is committed.
        InvoicePreviewVM.PendingRentalReturnMode = true; // the rental out list's Mark Returned opens the preview
        InvoicePreviewVM.PendingRentalReturnedFn = () => _ = outList.LoadAsync();
        bool closed = false;
        var preview = await Preview(inv.InvoiceNo);
        preview.CloseFn = () => closed = true;
        // The penalty is already computed by the load, before Mark Returned is pressed.
        Assert.Equal(75, preview.RentalReturn.TotalPenalty);
        preview.MarkReturnedBtn.Execute(null); // Mark Returned
        // Mark Returned runs asynchronously, and CloseFn firing is the sign that it has finished.
        await VmDb.Until(() => Task.FromResult(closed));

        Assert.True(preview.RentalReturn.Committed, screen.ToString());
        // The out list reloads through the pending callback, so the test polls until loading stops
        // and the bill is gone.
        await VmDb.Until(() => Task.FromResult(!outList.IsLoading && outList.Rows.All(r => r.InvoiceNo != inv.InvoiceNo)));
        Assert.DoesNotContain(outList.Rows, r => r.InvoiceNo == inv.InvoiceNo);
        var returned = new RentalReturnedListVM { FromDate = null };
        await VmDb.Until(() => Task.FromResult(!returned.IsLoading));
        // Loading again after the first load ends makes the rows include the committed return.
        await returned.LoadAsync();
        Assert.Equal(75, returned.Rows.Single(r => r.InvoiceNo == inv.InvoiceNo).ExceedPenalty);
    }
}
