/*
 * Saves a booking order through the invoice helper, then runs the bookings page's search over
 * today. The check is that the new order appears in the list with orders as its source table. The
 * counter table is reset first, so order numbering starts from a known row.
 */
using Security.Tests.Db;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Services;

namespace Security.Tests.VM;

/// <summary>Bookings: a booked order shows in the bookings page's list (its query needs the MySQL 8 front).</summary>
[Collection("db")]
public class BookingsListTests
{
    public BookingsListTests(DbFixture db) { }

    [Fact]
    public async Task Booking_shows_in_the_bookings_list()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "orders", "sales_items", "estimate", "moredetails", "acctransaction", "batches");
        SettingsModel._PelbevanSet.CounterPref = "";
        // DELETE and then INSERT leave a single counter row with invoicenoOrder at 700.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`invoicenoOrder`) VALUES ('', 700);");
        string day = DateTime.Today.ToString("yyyy-MM-dd");

        var inv = new InvoiceMainDatas(SalesWindowType.Booking);
        var line = new InvoiceData { uid = "B1", Name = "Court 1", Code = "B1", qty = 1, price = 400 };
        // A one-hour slot on today's date, inside the DateFrom to DateTo range the search uses
        // below.
        line.moreDetails.bookingX.slot.Add(new() { start = day + " 10:00:00", end = day + " 11:00:00" });
        inv.Data.Add(line);
        inv.inputchenge();
        await PelbeVanInvoiceHelper.OrderSave(inv, false, BillMode.BookOrder); // the booking payment's Save
        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());

        var vm = new BookingsWdVM();
        vm.BookSearch.DateFrom = DateTime.Today;
        vm.BookSearch.DateTo = DateTime.Today;
        await PelbeVanInvoiceHelper.LoadBookings(vm); // the page's Search

        // Matched on the number the save set on inv and on Table, so a same-numbered row from
        // another source fails the check.
        Assert.Contains(vm.bookData, b => b.InvoiceNo == inv.InvoiceNo && b.Table == "orders");
    }
}
