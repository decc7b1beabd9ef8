/*
 * Drives the customer form's and the merge window's view models against the database. One test
 * edits an existing customer and checks that the held list and the table show a single renamed
 * row. Three tests run the merge. In the first, the duplicate drops out of the reloaded list. In
 * the second, the duplicate's bill moves to the actual customer and the duplicate stays as a
 * disabled row holding its details and the kept id. In the third, no actual customer is picked, so
 * a prompt is shown and nothing moves.
 */
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Crm;

namespace Security.Tests.VM;

/// <summary>Customers: the customer form edits a customer in place; the merge keeps the merged customer.</summary>
[Collection("db")]
public class CustomerVMTests
{
    public CustomerVMTests(DbFixture db) { }

    [Fact]
    public async Task Editing_a_customer_updates_that_customer_and_adds_none()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("customer", "customergroup", "pelbevan_pref");
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `customer` (`id`,`Name`,`MobNo`,`DueDate`,`openingDate`,`moredetails`) " +
                                        "VALUES ('CE-1','Asha','9000000011',CURRENT_DATE,CURRENT_DATE,'{}');");
        // The held list is loaded first; TryGetCustomerByIdAsync later reads the edit back from
        // it.
        await CrmStatic._customerList.LoadCustomer(); // the customer list the program holds
        var vm = new CreateCustomerVM("CE-1");
        // Waits for edit mode before Name is changed.
        await VmDb.Until(() => Task.FromResult(vm.IsEdit));
        vm.Customer.Name = "Asha Nair";

        // SaveAsync reports success as a bool, and the screen's messages explain a failure.
        Assert.True(await vm.SaveAsync(), screen.ToString());

        Assert.Equal("Asha Nair", (await CrmStatic._customerList.TryGetCustomerByIdAsync("CE-1"))?.Name);
        // Grouping every row with this phone number proves both points: the id stayed CE-1, and no
        // second row exists, since a new row would add another id|name pair.
        Assert.Equal("CE-1|Asha Nair", await VmDb.Str(
            "SELECT GROUP_CONCAT(CONCAT(`id`, '|', `Name`)) FROM `customer` WHERE `MobNo` = '9000000011';"));
    }

    [Fact]
    public async Task A_merged_away_customer_is_not_in_the_customer_list()
    {
        VmDb.Screen();
        await VmDb.Tables("customer", "acctransaction", "journal", "expence", "sales_items", "pelbevan_pref");
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `customer` (`id`,`Name`,`DueDate`,`openingDate`,`moredetails`) VALUES " +
                                        "('BD-1','Beena Das',CURRENT_DATE,CURRENT_DATE,'{}'), ('BD-2','Beena D',CURRENT_DATE,CURRENT_DATE,'{}');");
        var vm = new CustemerMargeVM(); // the merge window opens and loads the customers
        // Coslist is set once the window's load finishes.
        await VmDb.Until(() => Task.FromResult(vm.Coslist != null));
        vm.ActualCustomer = new CustomerModel { id = "BD-1", Name = "Beena Das" };
        vm.DuplicateCustomer = new CustomerModel { id = "BD-2", Name = "Beena D" };

        // Run by name through VmDb.Run; the trailing comment names the command it backs.
        await VmDb.Run(vm, "MergeClick", null); // MergeCommand

        // Reloaded after the merge. Only ids starting with BD- are compared, so other tests'
        // customers do not interfere.
        await CrmStatic._customerList.LoadCustomer(); // a customer search (UC_CustomerSearch) loads its list
        Assert.Equal(new[] { "BD-1" }, CrmStatic._customerList.customer.Where(c => c.id.StartsWith("BD-")).Select(c => c.id));
    }

    [Fact]
    public async Task Merge_keeps_the_merged_customers_details_and_moves_its_bills()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("customer", "acctransaction", "journal", "expence", "sales_items", "pelbevan_pref");
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `customer` (`id`,`Name`,`DueDate`,`openingDate`,`moredetails`) VALUES " +
            "('CM-1','Ravi',CURRENT_DATE,CURRENT_DATE,'{}')," +
            "('CM-2','Ravi K',CURRENT_DATE,CURRENT_DATE,'{\"cusmores\":{\"email\":\"ravi@shop.test\"},\"refer\":\"AG-3\"}');" +
            "INSERT INTO `sales_items` (`InvoiceNo`,`Date`,`Cosid`,`CosName`,`moredetails`) VALUES ('MB-9',CURRENT_DATE,'CM-2','Ravi K','{}');");
        // Set through the initializer without waiting for the window's load, unlike the previous
        // test.
        var vm = new CustemerMargeVM
        {
            ActualCustomer = new CustomerModel { id = "CM-1", Name = "Ravi" },
            DuplicateCustomer = new CustomerModel { id = "CM-2", Name = "Ravi K" },
        };

        await VmDb.Run(vm, "MergeClick", null); // MergeCommand

        // The bill keeps its row, but Cosid and CosName now both name the actual customer.
        Assert.Equal("CM-1|Ravi", await VmDb.Str("SELECT CONCAT(`Cosid`, '|', `CosName`) FROM `sales_items` WHERE `InvoiceNo` = 'MB-9';"));
        // The duplicate is kept as a disabled row: its email and refer survive, and MergedtoCusId
        // records CM-1.
        Assert.Equal("Disabled|ravi@shop.test|AG-3|CM-1", await VmDb.Str(
            "SELECT CONCAT(`status`, '|', JSON_VALUE(`moredetails`, '$.cusmores.email'), '|', JSON_VALUE(`moredetails`, '$.refer'), '|', " +
            "JSON_VALUE(`moredetails`, '$.MergedtoCusId')) FROM `customer` WHERE `id` = 'CM-2';"));
    }

    [Fact]
    public async Task Merge_with_no_actual_customer_chosen_leaves_the_duplicates_bills_alone()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("customer", "acctransaction", "journal", "expence", "sales_items", "pelbevan_pref");
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `customer` (`id`,`Name`,`DueDate`,`openingDate`,`moredetails`) VALUES ('CN-2','Latha K',CURRENT_DATE,CURRENT_DATE,'{}');" +
            "INSERT INTO `sales_items` (`InvoiceNo`,`Date`,`Cosid`,`CosName`,`moredetails`) VALUES ('MN-9',CURRENT_DATE,'CN-2','Latha K','{}');");
        // ActualCustomer is left unset.
        var vm = new CustemerMargeVM { DuplicateCustomer = new CustomerModel { id = "CN-2", Name = "Latha K" } }; // only the duplicate picked

        await VmDb.Run(vm, "MergeClick", null); // MergeCommand

        // The prompt is the only visible result; the checks below show the bill and the status
        // unchanged.
        Assert.Contains("Add Actual Customer Name", screen.Said);
        Assert.Equal("CN-2|Latha K", await VmDb.Str("SELECT CONCAT(`Cosid`, '|', `CosName`) FROM `sales_items` WHERE `InvoiceNo` = 'MN-9';"));
        // COALESCE turns a NULL status into '', so NotEqual compares text.
        Assert.NotEqual("Disabled", await VmDb.Str("SELECT COALESCE(`status`, '') FROM `customer` WHERE `id` = 'CN-2';"));
    }
}
