using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Models;
using ZendeRix.VM.Transport;

namespace Security.Tests.Transport;

/// <summary>
/// Transport: the orders page's customer search sets TransportOrdersVM.CustomerModel, and
/// the order saves for that customer. (The save writes its routes with CAST(... AS JSON), so this
/// runs through the MySQL 8 front.)
/// </summary>
[Collection("db")]
public class TransportOrderCustomerTests
{
    public TransportOrderCustomerTests(DbFixture db) { }

    [Fact]
    public async Task An_order_given_a_customer_saves()
    {
        var screen = VmDb.Screen();
        var vm = new TransportOrdersVM();
        await (Task)typeof(TransportOrdersVM).GetField("_started", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(vm)!;
        vm.CustomerModel = new CustomerModel { id = "C" + Guid.NewGuid().ToString("N")[..6], Name = "Delta Builders" };
        vm.Qty = 40;

        await VmDb.Run(vm, "SaveOrderAsync");

        Assert.Equal("Delta Builders", await VmDb.Str("SELECT `customer_name` FROM `transport_order` WHERE `customer_id` = @c;", ("@c", vm.CustomerId)));
        Assert.Equal(vm.CustomerId, vm.Selected?.CustomerId);
        Assert.DoesNotContain(screen.Said, m => m.Contains("customer"));
    }
}
