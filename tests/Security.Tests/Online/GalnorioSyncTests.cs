/*
 * Checks that OrderHandler acknowledges an ORDER event whose galnorio_inbox row is already
 * ACCEPTED, as after a first pull whose ack did not reach the cloud, without raising
 * NewOrderReceived again. The test seeds the inbox row, subscribes a counter to the static event,
 * calls the handler, then checks the counter and that the row's status is unchanged.
 */
using Newtonsoft.Json.Linq;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;

namespace Security.Tests.Online;

/// <summary>GalnoRio order events pulled into the local inbox (GalnorioSyncService's order handler).</summary>
[Collection("db")]
public class GalnorioSyncTests
{
    public GalnorioSyncTests(DbFixture db) { }

    [Fact]
    public async Task An_order_event_pulled_again_after_it_was_accepted_is_acked_without_being_handled_again()
    {
        VmDb.Screen();
        await VmDb.Tables("galnorio_inbox");
        // Random suffixes give each run its own event and order ids.
        string id = "ev-" + Guid.NewGuid().ToString("N")[..12], order = "ord-" + Guid.NewGuid().ToString("N")[..12];
        var payload = new GalnorioOrderPayload { Id = order, ParentOrderId = "R-1" };
        var ev = new GalnorioSyncEvent { Id = id, EntityType = "ORDER", EntityId = order, Payload = JObject.FromObject(payload) };
        // The first pull handled it: its inbox row was stamped ACCEPTED, but the ack never reached the cloud.
        Assert.True(await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `galnorio_inbox` (`event_id`, `entity_type`, `entity_id`, `status`, `received_at`, `moredetails`) VALUES (@e, 'ORDER', @o, 'ACCEPTED', NOW(), '{}');",
            new Dictionary<string, object?> { ["@e"] = id, ["@o"] = order }));

        int raised = 0;
        Action<GalnorioSyncEvent, GalnorioOrderPayload> count = (_, _) => raised++;
        // NewOrderReceived is static, so the counter is removed in finally to keep it out of other
        // tests.
        GalnorioSyncService.NewOrderReceived += count;
        try
        {
            // The handler must return true for an event it has already taken.
            Assert.True(await GalnorioSyncService.OrderHandler(ev, payload, CancellationToken.None));
        }
        finally { GalnorioSyncService.NewOrderReceived -= count; }

        Assert.Equal(0, raised);
        Assert.Equal("ACCEPTED", await VmDb.Str("SELECT `status` FROM `galnorio_inbox` WHERE `event_id` = @e;", ("@e", id)));
    }
}
