/*
 * These tests drive sales saves through the entry points the screens use: UCReturnPayVM,
 * UC_EstimateSaveVM, PaySaveInvoice, SaveInvoice, PipeLineCovert and GenerateAcctransactionSql.
 * They then check the rows left in sales_items, estimate, moredetails, stock_available, agentac,
 * acctransaction and account_balance. Most tests set CounterPref and seed the invoiceno counter,
 * so the next number is known ahead of time. Where a test changes a static setting in
 * SettingsModel._PelbevanSet or PelbevanPref._orgRules, it restores it in finally, because every
 * test shares those objects. The payment tests follow one order: add lines, inputchenge,
 * SetDefaultPaymentTMethod, set invTotal to totalSumRound, CalcTotalBalance, then save.
 */
using Security.Tests.Branch;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Sales;

namespace Security.Tests.Sales;

/// <summary>A return among bills of the same numbers, an estimate saved and reloaded, a cash bill's stock, a booking agent's points, an estimate made a sale.</summary>
[Collection("db")]
public class SalesSaveTests
{
    public SalesSaveTests(DbFixture db) { }

    [Fact]
    public async Task A_return_on_a_day_with_bills_of_its_numbers_keeps_its_lines_and_refund_and_leaves_the_bills()
    {
        using var db = new OwnDb(); // bills 1 and 2 of the day, and no other test's rows
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog");
        SettingsModel._PelbevanSet.CounterPref = "";
        // The ReturnNo counter at 0 makes the next return number 1.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `invoiceno` (`global_pref`,`ReturnNo`) VALUES ('', 0);");
        // Both numbers get the return prefix and suffix, so the seeded bills below carry the same
        // InvoiceNo strings that returns 1 and 2 receive.
        string no1 = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.ReturnNo, "1");
        string no2 = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.ReturnNo, "2");
        var p = new Dictionary<string, object?> { ["@a"] = no1, ["@b"] = no2 };
        // The two bills have the return numbers as InvoiceNo but invoicetype Bill1, which sets up
        // the clash the test is about.
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`invoicetype`,`invvid`,`moredetails`) VALUES " +
            "('1001','Blue pen',3,10,30,CURDATE(),@a,1,'Bill1',1,'{}'), ('1002','Kettle',1,80,80,CURDATE(),@b,2,'Bill1',2,'{}');", p);

        // Builds a one-line return, runs RtnSaveClick on UCReturnPayVM and fails with the screen's
        // messages if the save did not succeed.
        async Task<InvoiceMainDatas> Return(string item, double price)
        {
            var inv = new InvoiceMainDatas(SalesWindowType.SalesReturn) { BillMode = BillMode.Return };
            inv.Data.Add(new InvoiceData { uid = "1009", Name = item, Code = "X", qty = 1, price = price, isReturn = true });
            inv.inputchenge();
            await VmDb.Run(new UCReturnPayVM(inv, new StringContentBoolValueModel()), "RtnSaveClick"); // RtnSaveBtn
            Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
            return inv;
        }
        // Return 1 is checked against returns only, so bill 1 does not push it off its number.
        Assert.Equal(no1, (await Return("Lamp", 40)).InvoiceNo);
        // A till whose return counter lags takes 1 again; it is renumbered to 2, beside bill 2.
        await PelbeVanDb.MySQLWorkAsync("UPDATE `invoiceno` SET `ReturnNo` = 0;");
        // The second return is offered 1 again. It must move on to no2 even though bill 2 already
        // uses that string.
        Assert.Equal(no2, (await Return("Vase", 15)).InvoiceNo);

        // Each return line is stored with Qty -1. Its refund is the sum of its ReturnInvoice rows
        // in acctransaction: Lamp 40 under number 1 and Vase 15 under number 2.
        Assert.Equal("Lamp|-1|1|40;Vase|-1|2|15", await PelbeVanDb.MySQLStringAsync(
            "SELECT GROUP_CONCAT(CONCAT(s.`Item`, '|', s.`Qty`, '|', s.`InvoiceNo1`, '|', (SELECT SUM(a.`Amount`) FROM `acctransaction` a WHERE a.`Reference` = s.`InvoiceNo` AND a.`PelbevanRef` = 'ReturnInvoice')) ORDER BY s.`InvoiceNo1` SEPARATOR ';') " +
            "FROM `sales_items` s WHERE s.`invoicetype` = 'Return';"));
        // The two bills keep their quantities and numbers, so neither return overwrote or moved
        // them.
        Assert.Equal("Blue pen|3|1;Kettle|1|2", await PelbeVanDb.MySQLStringAsync(
            "SELECT GROUP_CONCAT(CONCAT(`Item`, '|', `Qty`, '|', `InvoiceNo1`) ORDER BY `Item` SEPARATOR ';') FROM `sales_items` WHERE `invoicetype` = 'Bill1';"));
    }

    [Fact]
    public async Task A_saved_estimate_reloads_with_its_lines_and_discount()
    {
        using var db = new OwnDb(); // the pipeline tests list every estimate; this one stays out
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "estimate", "moredetails", "jobcard", "stock_available", "userlog", "items");
        SettingsModel._PelbevanSet.CounterPref = "";
        // The estimate counter starts at 9400, away from the numbers other tests use.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `invoiceno` (`global_pref`,`invoicenoEstimate`) VALUES ('', 9400);");
        var est = new InvoiceMainDatas(SalesWindowType.Trading);
        est.Data.Add(new InvoiceData { uid = "3201", Name = "Tile box", Code = "TB", qty = 4, price = 50 });
        // The line discount is set before inputchenge, so the saved estimate carries it.
        est.Data[0].DiscountPerOnTaxable = 10;
        est.inputchenge();
        new UC_EstimateSaveVM(est, new CancellationTokenSource()).EstimateSave(false); // estimate dialog's Save
        // Waiting on either flag lets a failed save end the wait. The assert below then fails with
        // the screen's messages.
        await VmDb.Until(() => Task.FromResult(est.InvoiceSaveSuccess || est.InvoiceSaveFailed));
        Assert.True(est.InvoiceSaveSuccess, screen.ToString());
        // The estimate's print finds its line (datep is written with the date).
        var print = new PrintDataModel.SalesPrintModel();
        await print.LoadSalesDt("estimate", est.InvoiceNo, false);
        Assert.Single(print.dt1);

        // A new InvoiceMainDatas with only the number, Table and BillMode set reloads the estimate
        // from the database instead of reusing the saved object.
        var reload = new InvoiceMainDatas(SalesWindowType.Trading) { InvoiceNo = est.InvoiceNo, Table = "estimate", BillMode = BillMode.Estimate };
        await reload.LoadInvoice();

        var line = Assert.Single(reload.Data);
        // The quantity 4 and the discount 10 both come back from storage.
        Assert.Equal("Tile box|4|10", $"{line.Name}|{line.qty}|{line.DiscountPerOnTaxable}");
    }

    [Fact]
    public async Task A_cash_bill_lowers_the_stock_of_its_items()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog");
        SettingsModel._PelbevanSet.CounterPref = "S25";
        // Deleting first leaves one counter row, for prefix S25, so the bill number comes from
        // 500.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`) VALUES ('S25', 500);");
        // A fresh uid keeps this item's stock row apart from other tests' rows.
        string uid = "K" + Guid.NewGuid().ToString("N")[..8];
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `stock_available` (`uid`,`loc_id`,`variant_id`,`batch_id`,`stock_in`) VALUES (@u,'','','',10);",
            new Dictionary<string, object?> { ["@u"] = uid });

        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
        inv.Data.Add(new InvoiceData { uid = uid, Name = "Soap", Code = "S1", qty = 3, price = 5 });
        inv.inputchenge();
        PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
        inv.invPay.invTotal = inv.totalSumRound;
        inv.invPay.CalcTotalBalance();
        await PelbeVanInvoiceHelper.PaySaveInvoice(inv, false, BillMode.Bill1); // payment card's Save

        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
        // stock_actual reads 7, the 10 taken in less the 3 sold.
        Assert.Equal("7", await VmDb.Str("SELECT `stock_actual` FROM `stock_available` WHERE `uid` = @u;", ("@u", uid)));
    }

    [Fact]
    public async Task A_booking_agent_earns_points_by_the_agent_slab_not_the_staff_slab()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog", "agentac", "login");
        SettingsModel._PelbevanSet.CounterPref = "";
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`) VALUES ('', 700);");
        var rules = PelbevanPref._orgRules;
        // The old slabs are kept here so finally can put them back.
        var (staff, agent) = (rules.StaffCommision, rules.AgentCommision);
        // By the staff slab of 100, the 1000 bill would give 10 points. By the agent slab of 50 it
        // gives 20, so the 20 below shows the agent slab was used.
        rules.StaffCommision = new StaffCommisionModel { IsActive = true, PointSlab = 100 };
        rules.AgentCommision = new StaffCommisionModel { IsActive = true, PointSlab = 50 };
        try
        {
            var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
            // BookingAgent on Orderx is what sends the points to agentac under AG7.
            inv.Orderx.BookingAgent = "AG7";
            inv.Data.Add(new InvoiceData { uid = "4101", Name = "Sofa", Code = "SF", qty = 1, price = 1000 });
            inv.inputchenge();
            PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
            inv.invPay.invTotal = inv.totalSumRound;
            inv.invPay.CalcTotalBalance();
            await PelbeVanInvoiceHelper.PaySaveInvoice(inv, false, BillMode.Bill1); // payment card's Save

            Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
            // 1000 at one point per 50 gives the agent 20.
            Assert.Equal("20", await VmDb.Str("SELECT `commi` FROM `agentac` WHERE `Agent` = 'AG7' AND `InvoiceNo` = @n;", ("@n", inv.InvoiceNo)));
        }
        finally
        {
            (rules.StaffCommision, rules.AgentCommision) = (staff, agent);
        }
    }

    [Fact]
    public async Task Resaving_a_bill_with_only_agent_commission_on_keeps_one_agent_row()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog", "agentac", "login");
        SettingsModel._PelbevanSet.CounterPref = "";
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`) VALUES ('', 750);");
        var rules = PelbevanPref._orgRules;
        var (staff, agent) = (rules.StaffCommision, rules.AgentCommision);
        // Staff commission is off, so any agentac row comes from agent commission alone.
        rules.StaffCommision = new StaffCommisionModel { IsActive = false, PointSlab = 100 };
        rules.AgentCommision = new StaffCommisionModel { IsActive = true, PointSlab = 50 };
        try
        {
            var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
            inv.Orderx.BookingAgent = "AG8";
            inv.Data.Add(new InvoiceData { uid = "4102", Name = "Table", Code = "TA", qty = 1, price = 1000 });
            inv.inputchenge();
            PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
            inv.invPay.invTotal = inv.totalSumRound;
            inv.invPay.CalcTotalBalance();
            await PelbeVanInvoiceHelper.PaySaveInvoice(inv, false, BillMode.Bill1); // payment card's Save
            Assert.True(inv.InvoiceSaveSuccess, screen.ToString());

            // With editing set, GenerateAcctransactionSql builds the SQL of a resave. Running it a
            // second time must replace the agent row, not add another.
            inv.editing = true; // the bill saved again
            var (sql, _, _) = await PelbeVanInvoiceHelper.GenerateAcctransactionSql(inv);
            await PelbeVanDb.MySQLWorkAsync(sql);

            // A count of 1 shows the resave did not double the agent's points.
            Assert.Equal("1", await VmDb.Str("SELECT COUNT(*) FROM `agentac` WHERE `Agent` = 'AG8' AND `InvoiceNo` = @n;", ("@n", inv.InvoiceNo)));
        }
        finally
        {
            (rules.StaffCommision, rules.AgentCommision) = (staff, agent);
        }
    }

    [Fact]
    public async Task An_order_bill_below_its_advance_gives_the_customer_back_only_the_excess_advance()
    {
        VmDb.Screen();
        // convertedFromOrder together with AdvanceAmount 500 makes the advance count against this
        // 300 bill.
        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1, convertedFromOrder = true };
        inv.Orderx.AdvanceAmount = 500;
        inv.Data.Add(new InvoiceData { uid = "4201", Name = "Chair", Code = "CH", qty = 1, price = 300 });
        inv.inputchenge();
        PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
        // The customer C42 is the payee who receives the excess.
        inv.invPay.Payee = "C42";
        inv.invPay.invTotal = inv.totalSumRound;
        inv.invPay.CalcTotalBalance();

        // Only the second value of the returned tuple is checked.
        var (_, billCash, _) = await PelbeVanInvoiceHelper.CreateAccountTransaction(inv);

        // An advance of 500 on a bill of 300 credits the customer 200.
        Assert.Equal(200, billCash);
    }

    [Fact]
    public async Task An_estimate_converted_to_a_sale_takes_the_next_bill_number_and_mode()
    {
        using var db = new OwnDb(); // the pipeline tests list every estimate; this one stays out
        VmDb.Screen();
        await VmDb.Tables("invoiceno", "estimate", "sales_items", "moredetails", "batches", "jobcard", "stock_available", "userlog", "items");
        SettingsModel._PelbevanSet.CounterPref = "";
        // The counter is set to 800. The estimate E55 and its moredetails row, mode Estimate, are
        // what the conversion reads.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`) VALUES ('', 800);" +
            "INSERT INTO `estimate` (`ItemID`,`Item`,`Qty`,`Price`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`invoicetype`,`invvid`,`BillStatus`,`moredetails`) VALUES " +
            "('3301','Desk lamp',2,40,80,CURDATE(),'E55',55,'Estimate',55,'','{}');" +
            "INSERT INTO `moredetails` (`MoreDetails`,`RefNo`,`Table`,`mode`) VALUES ('{}','E55','estimate','Estimate');");

        // Converts estimate E55 from the estimate table into sales_items.
        await PelbeVanInvoiceHelper.PipeLineCovert("E55", "estimate", "", "sales_items");

        // 801 is the counter of 800 plus one, formatted with the invoiceno prefix and suffix.
        string no = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.invoiceno, "801");
        // TRIM allows for padding on invoicetype, so only the mode itself is compared.
        Assert.Equal("Desk lamp|Bill1", await VmDb.Str("SELECT CONCAT(`Item`, '|', TRIM(`invoicetype`)) FROM `sales_items` WHERE `InvoiceNo` = @n;", ("@n", no)));
        // The moredetails row of the new bill must also say Bill1, not the estimate's mode.
        Assert.Equal("Bill1", await VmDb.Str("SELECT `mode` FROM `moredetails` WHERE `Table` = 'sales_items' AND `RefNo` = @n;", ("@n", no)));
    }
    [Fact]
    public async Task A_bill_stopped_for_want_of_staff_leaves_its_coupon_unredeemed()
    {
        var screen = VmDb.Screen();
        var set = SettingsModel._PelbevanSet;
        bool staff = set.mandatoryStaff;
        set.mandatoryStaff = true;
        try
        {
            // Both call forms of SaveInvoice are checked, since either could redeem the coupon
            // before the staff check.
            foreach (var save in new Func<InvoiceMainDatas, Task>[] { inv => PelbeVanInvoiceHelper.SaveInvoice(inv, false, false), inv => PelbeVanInvoiceHelper.SaveInvoice(inv, print: false) })
            {
                var coupon = new OffersModel.GiftCouponMd { CouponCode = "KEEP10" };
                // OfferCouponCode matches the code inside the active coupon offer, so a completed
                // save would redeem it.
                var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1, OfferCouponCode = "KEEP10" };
                inv.ActiveOffers.Add(new OffersModel.OfferModelMain
                {
                    OfferId = 5301, DiscountType = new OffersModel.DiscountTypesMd { DiscountCode = DiscountTypes.CouponCode },
                    CouponCodes = new System.Collections.ObjectModel.ObservableCollection<OffersModel.GiftCouponMd> { coupon },
                });
                inv.Data.Add(new InvoiceData { uid = "4301", Name = "Lamp", Code = "LP", qty = 1, price = 100 });
                inv.inputchenge();

                await save(inv); // no staff chosen: the save stops

                Assert.Contains("Please select any staff!", screen.ToString());
                // The save stops before the coupon is touched, so KEEP10 can still be used on a
                // later bill.
                Assert.False(coupon.IsRedeemed);
            }
        }
        finally
        {
            set.mandatoryStaff = staff;
        }
    }

    [Fact]
    public async Task A_cash_bill_to_a_customer_adds_the_bill_to_its_debit_and_the_cash_to_its_credit()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog", "account_balance");
        SettingsModel._PelbevanSet.CounterPref = "";
        // Clearing C46's balance row means the totals checked below come from this bill alone.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`) VALUES ('', 900); DELETE FROM `account_balance` WHERE `acc_id` = 'C46';");
        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
        inv.Customerx.cosid = "C46";
        inv.Customerx.cosname = "Mira";
        inv.Data.Add(new InvoiceData { uid = "4601", Name = "Stool", Code = "ST", qty = 1, price = 850 });
        inv.inputchenge();
        PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
        // The payee is the same account as the customer, so the bill's debit and the cash's credit
        // both land on C46.
        inv.invPay.Payee = "C46";
        inv.invPay.invTotal = inv.totalSumRound;
        inv.invPay.CalcTotalBalance();
        await PelbeVanInvoiceHelper.PaySaveInvoice(inv, false, BillMode.Bill1); // payment card's Save

        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
        // Paid in full: the bill is debited and the cash credited, leaving nothing owed.
        Assert.Equal("850|850", await VmDb.Str("SELECT CONCAT(`debit_total`+0, '|', `credit_total`+0) FROM `account_balance` WHERE `acc_id` = 'C46';"));
    }
}
