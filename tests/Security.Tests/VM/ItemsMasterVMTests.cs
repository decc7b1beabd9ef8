using System.Reflection;
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Stock;
using static ZendeRix.Models.ItemsModel;

namespace Security.Tests.VM;

/// <summary>Job 8 (item master): a new item and then an edit of it, saved as the item master saves them.</summary>
[Collection("db")]
public class ItemsMasterVMTests
{
    public ItemsMasterVMTests(DbFixture db) { }

    /// <summary>A host service of the desktop side that does nothing: every call returns its type's default (a done task).</summary>
    public class Quiet : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? m, object?[]? a) => Default(m!.ReturnType);
        private static object? Default(Type t) =>
            t == typeof(Task) ? Task.CompletedTask
            : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Task<>)
                ? typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(t.GenericTypeArguments[0]).Invoke(null, new[] { Default(t.GenericTypeArguments[0]) })
            : t.IsValueType && t != typeof(void) ? Activator.CreateInstance(t) : null;
    }

    [Fact]
    public async Task New_item_takes_the_next_uid_and_an_edit_writes_back_to_the_same_row()
    {
        var screen = VmDb.Screen();
        // The item master writes its always-sell toggle to the settings files of the desktop side.
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, Quiet>());
        await VmDb.Tables("invoiceno", "items", "itemvariant", "userlog", "stock_available");
        SettingsModel._PelbevanSet.CounterPref = "";
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`itemuid`) VALUES ('', 7000);");
        string name = "Pen " + Guid.NewGuid().ToString("N")[..6];

        // The item master as the add-item menu opens it.
        var vm = new ItemsMasterVM(new ItemsMain { porc = ZendeRix.Constants.ItemsType.goods });
        vm.ItemName = name;
        vm.ItemTemp.SellingPrice = 12;
        Assert.True(await vm.SaveSync(), screen.ToString());

        string uid = vm.ItemTemp.UID;
        Assert.Equal(ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(ZendeRix.Constants.VoucherRefMode.itemuid, "7001"), uid);
        Assert.Equal(name + "|12|NOS", await VmDb.Str("SELECT CONCAT(`Name`, '|', `SellingPrice`+0, '|', `Quantityin`) FROM `items` WHERE `UID` = @u;", ("@u", uid)));

        // Opened again from the stored row and edited: the same row changes, no second row.
        var stored = new ItemsMain();
        Assert.True(await stored.FromDB(uid, false));
        var edit = new ItemsMasterVM(stored);
        edit.ItemName = name + " blue";
        edit.ItemTemp.SellingPrice = 15;
        Assert.True(await edit.SaveSync(), screen.ToString());
        Assert.Equal(name + " blue|15", await VmDb.Str("SELECT CONCAT(`Name`, '|', `SellingPrice`+0) FROM `items` WHERE `UID` = @u;", ("@u", uid)));
        Assert.Equal("1", await VmDb.Str("SELECT COUNT(*) FROM `items` WHERE `Name` LIKE @n;", ("@n", name + "%")));
        Assert.Equal("7001", await VmDb.Str("SELECT `itemuid` FROM `invoiceno` WHERE `global_pref` = '';"));
    }

    [Fact]
    public async Task Item_with_a_blank_name_is_refused_and_takes_no_uid()
    {
        var screen = VmDb.Screen();
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, Quiet>());
        await VmDb.Tables("invoiceno", "items");
        SettingsModel._PelbevanSet.CounterPref = "";
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`itemuid`) VALUES ('', 9000);");

        var vm = new ItemsMasterVM(null!) { ItemName = "   " };
        Assert.False(await vm.SaveSync());
        Assert.Contains("Item Name Should not be Empty", screen.Said);
        Assert.Equal("9000", await VmDb.Str("SELECT `itemuid` FROM `invoiceno` WHERE `global_pref` = '';"));
    }
}
