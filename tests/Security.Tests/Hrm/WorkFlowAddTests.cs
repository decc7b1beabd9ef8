using Security.Tests.Branch;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.VM.Hrm;

namespace Security.Tests.Hrm;

/// <summary>Daily task editor (WorkFlowAdd2): a new task is stored under the id it carries.</summary>
[Collection("db")]
public class WorkFlowAddTests
{
    public WorkFlowAddTests(DbFixture db) { }

    [Fact]
    public async Task A_new_task_saved_after_the_newest_was_deleted_is_stored_under_its_own_id()
    {
        using var db = new OwnDb();
        var screen = VmDb.Screen();
        await VmDb.Tables("staff_workflow", "pelbevan_pref");
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `staff_workflow` (`id`,`moredetails`) VALUES (1,'{\"idx\":\"1\",\"task\":\"Open shop\"}'), (2,'{\"idx\":\"2\",\"task\":\"Count till\"}');" +
                                        "DELETE FROM `staff_workflow` WHERE `id` = 2;"); // the newest task is deleted
        var vm = new WorkFlowAddVM { task = "Visit Ravi" }; // a new task typed in the editor

        await VmDb.Run(vm, "saveworkflow"); // Save

        string stored = await VmDb.Str(
            "SELECT CONCAT(`id`, '|', JSON_VALUE(`moredetails`, '$.idx')) FROM `staff_workflow` WHERE JSON_VALUE(`moredetails`, '$.task') = 'Visit Ravi';");
        Assert.True(stored == vm.idx + "|" + vm.idx, stored + " " + screen);
    }
}
