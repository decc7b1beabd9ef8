/*
 * Tests LoadItemStatement, which builds one item's stock ledger from the inventory rows and their
 * variant details. Each test inserts stock adjustment rows for a fresh item code. It then sets the
 * item and a date window on an ItemStatementModel and loads it. The rows in StatementList are then
 * compared as one joined string. The last row of the list carries the total. Rows dated before the
 * window are folded into an opening row, and each later row carries the running balance.
 */
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace Security.Tests.ItemStatement;

/// <summary>The item statement (stock ledger of one item).</summary>
[Collection("db")]
public class ItemStatementTests
{
    public ItemStatementTests(DbFixture db) { }

    [Fact]
    public async Task Stock_adjustment_adding_two_variants_shows_each_variant_its_own_quantity()
    {
        var screen = VmDb.Screen();
        // Every table the ledger reads is prepared, even the ones these tests leave empty.
        await VmDb.Tables("items", "inventory", "itemvariant", "location", "sales_items", "orders", "stocktransfer", "preproduction", "goodsreceipt", "batches", "moredetails", "stock_available");
        string uid = "V" + Guid.NewGuid().ToString("N")[..6];
        // A stock adjustment of +5: Small 2 and Large 3.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `inventory` (`InvId`,`InvNo`,`Date`,`uid`,`Itemname`,`Qty`,`free`,`Mode`,`Ref`,`moredetails`) VALUES (1, CONCAT('SA', @u), NOW(), @u, 'Shirt', 5, 0, 'StockAdjustment', '', '{}'); " +
            "INSERT INTO `itemvariant` (`mode`,`refno`,`moredetails`) VALUES ('inventory', @u, JSON_OBJECT('invId', CONCAT('SA', @u), 'Variants', JSON_ARRAY(" +
            "JSON_OBJECT('idx', 1, 'Code', 'S', 'Name', 'Small', 'Type', 'Size', 'Qty', 2), JSON_OBJECT('idx', 2, 'Code', 'L', 'Name', 'Large', 'Type', 'Size', 'Qty', 3))));",
            new Dictionary<string, object?> { ["@u"] = uid });

        // NewItemMoldel carries the item whose ledger is loaded; only its UID is set.
        var statement = new ItemStatementModel { NewItemMoldel = new ItemsMain { UID = uid } }; // Item Ledger: the item, Search
        // A window from yesterday to tomorrow includes rows dated NOW().
        statement.SearchStatement.DateFrom = DateTime.Today.AddDays(-1);
        statement.SearchStatement.DateTo = DateTime.Today.AddDays(1);
        await PelbeVanItemHelper.LoadItemStatement(statement);

        Assert.True(statement.StatementList.Count > 0, screen.ToString());
        // The adjustment rows are ordered by StockIn, giving 2 then 3. VName is expected as the
        // variant's Type, " : " and Code. The last row of the list must carry the total of 5.
        Assert.Equal("Size : S 2, Size : L 3 | Total 5", string.Join(", ", statement.StatementList.Where(x => x.StatementType == "Stock Adjustment").OrderBy(x => x.StockIn).Select(x => $"{x.VName} {x.StockIn}"))
            + " | Total " + statement.StatementList.Last().StockIn);
    }

    [Fact]
    public async Task Ledger_from_a_later_date_opens_with_the_stock_before_it_and_carries_it_on()
    {
        VmDb.Screen();
        await VmDb.Tables("items", "inventory", "itemvariant", "location", "sales_items", "orders", "stocktransfer", "preproduction", "goodsreceipt", "batches", "moredetails", "stock_available");
        string uid = "O" + Guid.NewGuid().ToString("N")[..6];
        // Stock adjustments: +10 a week ago, +4 today.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `inventory` (`InvId`,`InvNo`,`Date`,`uid`,`Itemname`,`Qty`,`free`,`Mode`,`Ref`,`moredetails`) VALUES " +
            "(1, CONCAT('SA1', @u), NOW() - INTERVAL 7 DAY, @u, 'Pen', 10, 0, 'StockAdjustment', '', '{}'), (2, CONCAT('SA2', @u), NOW(), @u, 'Pen', 4, 0, 'StockAdjustment', '', '{}');",
            new Dictionary<string, object?> { ["@u"] = uid });

        // The +10 row from a week ago falls before DateFrom, so it is expected in the opening
        // balance and not as a row of its own.
        var statement = new ItemStatementModel { NewItemMoldel = new ItemsMain { UID = uid } }; // Item Ledger: the item, from yesterday, Search
        statement.SearchStatement.DateFrom = DateTime.Today.AddDays(-1);
        statement.SearchStatement.DateTo = DateTime.Today.AddDays(1);
        await PelbeVanItemHelper.LoadItemStatement(statement);

        // Worked balances: the opening row is 10 and 10. The adjustment adds 4, giving a balance
        // of 14. The closing total row shows 14 and 14.
        Assert.Equal("Opening 10 10, Stock Adjustment 4 14, Total 14 14",
            string.Join(", ", statement.StatementList.Select(x => $"{x.StatementType} {x.StockIn} {x.Balance}")));
    }
}
