/*
 * Checks the item master's SaveSync and its cost calculation. A new goods item takes the next
 * `itemuid` number, and editing a copy reloaded with FromDB updates the same row without using
 * another number. A blank name is refused and leaves the counter unchanged. For an on-demand
 * product, the view-model's cost adds up its ingredients' buying prices, which requires the item
 * list loaded with LoadItems. Quiet is a DispatchProxy that stands in for the desktop settings
 * service in all of these tests, and ItemsMasterSaveTests uses it too.
 */
using System.Reflection;
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Stock;
using static ZendeRix.Models.ItemsModel;

namespace Security.Tests.VM;

/// <summary>Item master: a new item and then an edit of it, saved as the item master saves them.</summary>
[Collection("db")]
public class ItemsMasterVMTests
{
    public ItemsMasterVMTests(DbFixture db) { }

    /// <summary>A host service of the desktop side that does nothing: every call returns its type's default (a done task).</summary>
    public class Quiet : DispatchProxy
    {
        /// <summary>
        /// Every intercepted call, whatever its arguments, returns the default value for the
        /// method's return type.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? a) => Default(m!.ReturnType);
        /// <summary>
        /// Task gives a completed task. Task&lt;T&gt; calls Task.FromResult&lt;T&gt; through
        /// reflection with T's own default, so Task&lt;bool&gt; completes with false and
        /// Task&lt;string&gt; with null. Other value types get their zero value, while void and
        /// reference types get null.
        /// </summary>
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
        // `itemuid` is seeded at 7000, so the first new item gets 7001. The last assert checks
        // that the edit leaves it there.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`itemuid`) VALUES ('', 7000);");
        string name = "Pen " + Guid.NewGuid().ToString("N")[..6];

        // The item master as the add-item menu opens it.
        var vm = new ItemsMasterVM(new ItemsMain { porc = ZendeRix.Constants.ItemsType.goods });
        vm.ItemName = name;
        vm.ItemTemp.SellingPrice = 12;
        // SaveSync returns false when the save is refused. The screen's messages serve as the
        // failure text.
        Assert.True(await vm.SaveSync(), screen.ToString());

        string uid = vm.ItemTemp.UID;
        // The UID is the next counter value, 7001, with the itemuid series' prefix and suffix
        // applied. The stored unit comes out as 'NOS' although the test never sets it.
        Assert.Equal(ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(ZendeRix.Constants.VoucherRefMode.itemuid, "7001"), uid);
        Assert.Equal(name + "|12|NOS", await VmDb.Str("SELECT CONCAT(`Name`, '|', `SellingPrice`+0, '|', `Quantityin`) FROM `items` WHERE `UID` = @u;", ("@u", uid)));

        // Opened again from the stored row and edited: the same row changes, no second row.
        var stored = new ItemsMain();
        // FromDB loads the stored row by UID, so the second view-model starts from what was saved
        // rather than from the first view-model's object.
        Assert.True(await stored.FromDB(uid, false));
        var edit = new ItemsMasterVM(stored);
        edit.ItemName = name + " blue";
        edit.ItemTemp.SellingPrice = 15;
        Assert.True(await edit.SaveSync(), screen.ToString());
        Assert.Equal(name + " blue|15", await VmDb.Str("SELECT CONCAT(`Name`, '|', `SellingPrice`+0) FROM `items` WHERE `UID` = @u;", ("@u", uid)));
        // The LIKE on the unique name prefix matches both the old and the new name, so a count of
        // 1 proves the edit did not insert a second row.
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
        // Because the refusal happens before a number is taken, `itemuid` stays at the seeded
        // 9000.
        Assert.False(await vm.SaveSync());
        Assert.Contains("Item Name Should not be Empty", screen.Said);
        Assert.Equal("9000", await VmDb.Str("SELECT `itemuid` FROM `invoiceno` WHERE `global_pref` = '';"));
    }

    [Fact]
    public async Task On_demand_product_costs_its_ingredients_plus_the_preparation_cost_once()
    {
        VmDb.Screen();
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, Quiet>());
        await VmDb.Tables("items");
        string tag = Guid.NewGuid().ToString("N")[..6];
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`moredetails`) VALUES (CONCAT('F', @t), CONCAT('Flour ', @t), 'KG', 10, '{}'), (CONCAT('S', @t), CONCAT('Sugar ', @t), 'KG', 5, '{}');",
            new Dictionary<string, object?> { ["@t"] = tag });
        // LoadItems puts the two inserted ingredients into the item list, from which the
        // view-model reads their buying prices.
        await PelbeVanItemHelper.LoadItems();

        // A made-to-order cake: 2 flour at 10 and 3 sugar at 5, and 5 of preparation cost.
        var cake = new ItemsMain { porc = ZendeRix.Constants.ItemsType.OnDemandProduct };
        cake.moredetails.production.AdditionalCost = 5;
        cake.moredetails.production.prePrd.Add(new PProduction.PreProductionModel { uid = "F" + tag, qty = 2 });
        cake.moredetails.production.prePrd.Add(new PProduction.PreProductionModel { uid = "S" + tag, qty = 3 });
        var vm = new ItemsMasterVM(cake);

        // Cost is 2 flour at 10 plus 3 sugar at 5, plus the additional cost of 5 added once: 20 +
        // 15 + 5 = 40. The comparison uses 6 decimal places.
        Assert.Equal(40, vm.ItemTemp.cost, 6);
    }
}
