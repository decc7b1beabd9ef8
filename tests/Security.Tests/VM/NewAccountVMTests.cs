/*
 * Checks that the account view-model saves a ledger account under a chosen subgroup and that the
 * cached account list then contains it. The test adds a group and a subgroup, reloads the cached
 * subgroups and creates the view-model with that subgroup as the default. It waits for that
 * subgroup to be selected, enters a name and an opening balance, and saves. Both the `accounts`
 * row and SnapshotUsersList are then checked.
 */
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;

namespace Security.Tests.VM;

/// <summary>
/// The new-account window (001 Finance/vmNewAccount binds AccountAddVM) saves a ledger account under the
/// group picked, and the account lists the other screens read hold it.
/// </summary>
[Collection("db")]
public class NewAccountVMTests
{
    public NewAccountVMTests(DbFixture db) { }

    [Fact]
    public async Task Saved_account_stands_in_the_account_list()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "acctransaction", "journal", "userlog", "accounts", "customer", "supplier", "staff_register", "account_balance",
            "accgroups", "accgroupmain", "pelbevan_pref");
        // `account_balance` is given a `created_at` column with a default only if the column does
        // not already exist.
        await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `account_balance` ADD COLUMN IF NOT EXISTS `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP;");
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        string name = "Rent " + Guid.NewGuid().ToString("N")[..8];
        // Both inserts are sent in one call. LAST_INSERT_ID() therefore gives the id of the
        // `accgroupmain` row just inserted, and the subgroup is linked to it through `gid`.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `accgroupmain` (`group`, `mainhead`, `debitorcredit`) VALUES ('Indirect Expenses', 'Expenses', 'Debit');" +
            "INSERT INTO `accgroups` (`Group`, `subGroup`, `gid`) VALUES ('Indirect Expenses', @n, LAST_INSERT_ID());", new Dictionary<string, object?> { ["@n"] = name });
        // The subgroup's id is read back by its unique name. This is the value the account must be
        // stored under.
        string sub = await VmDb.Str("SELECT MAX(`id`) FROM `accgroups` WHERE `subGroup` = @n;", ("@n", name));
        // The cached subgroups are reloaded so the view-model can find the subgroup inserted
        // above.
        await AccountsModel._allAccList.LoadAccSubGroup();

        var vm = new AccountAddVM { DefaultSubGroupId = sub };
        vm.Initialize();
        // The default subgroup is selected only after Initialize has run, so the test waits for
        // SelectedSubGroup to carry that id before filling in the form.
        await VmDb.Until(() => Task.FromResult(vm.SelectedSubGroup?.id == sub));
        vm.NewAccount.AccountName = name;
        vm.NewAccount.Opening = 500;
        Assert.True(await vm.SaveAsync(), screen.ToString());

        // The account row holds the opening balance of 500 and the subgroup's id, not its name.
        Assert.Equal("500|" + sub, await VmDb.Str("SELECT CONCAT(`Opening`, '|', `subGroup`) FROM `accounts` WHERE `AccountName` = @n;", ("@n", name)));
        Assert.Contains(AccountsModel._allAccList.SnapshotUsersList(), a => a.Name == name && a.SubGroupID == sub);
    }
}
