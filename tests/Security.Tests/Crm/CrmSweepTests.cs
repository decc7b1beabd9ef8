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

/// <summary>Sweep of jobs 9-12 (customers, complaints, job cards, bookings and rentals).</summary>
[Collection("db")]
public class CrmSweepTests
{
    public CrmSweepTests(DbFixture db) { }

    [Fact]
    public async Task Rental_item_billed_on_the_desk_is_in_the_rental_out_list()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "orders", "estimate", "customer", "accounts", "customerpoint");
        SettingsModel._PelbevanSet.CounterPref = "RN";
        PelbevanPref._accessLimit.sales.invPay = true;
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno` WHERE `global_pref`='RN'; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`,`ReturnNo`,`InvoiceNoc`) VALUES ('RN', 900, 950, 900);" +
            "INSERT INTO `customer` (`id`,`Name`,`MobNo`,`DueDate`,`openingDate`,`moredetails`) VALUES ('RN-1','Vela Events','9000000091',CURRENT_DATE,CURRENT_DATE,'{}');");
        await PelbeVanInvoiceHelper.LoadAllCustomer();

        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
        await PelbeVanInvoiceHelper.SelectCustomer(inv, "RN-1");
        inv._InvoiceData.qty = 1;
        await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(inv, false, new ItemsMain { UID = "R90", Name = "Sound system", code = "R90", SellingPrice = 900, porc = ItemsType.Rental });
        await PelbeVanInvoiceHelper.InvoiceDataToList(inv);
        PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
        inv.invPay.invTotal = inv.totalSumRound;
        inv.invPay.CalcTotalBalance();
        inv.TradeSaveBtn.Execute(null);
        await VmDb.Until(() => Task.FromResult(inv.InvoiceSaveSuccess));
        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());

        var vm = new RentalOutListVM(); // Rental Out list page
        await VmDb.Until(() => Task.FromResult(!vm.IsLoading));
        await vm.LoadAsync(); // Refresh

        Assert.Contains(vm.Groups, g => g.InvoiceNo == inv.InvoiceNo && g.CustomerName == "Vela Events");
    }
}
