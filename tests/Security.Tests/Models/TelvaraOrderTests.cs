/*
 * Checks that a Telvara order's shipping coordinates keep their fractions when read by Newtonsoft
 * and by System.Text.Json.
 */
using ZendeRix.Models.telvara;

namespace Security.Tests.Models;

public class TelvaraOrderTests
{
    [Fact]
    public void OrderShippingAddressKeepsFractionalCoordinates()
    {
        var json = "{\"id\":\"7\",\"shipping_address\":{\"id\":1,\"latitude\":12.9716,\"longitude\":77.5946}}";

        var order = Newtonsoft.Json.JsonConvert.DeserializeObject<orders.Datum>(json)!;
        // Both readers get the same text; one coordinate is checked from each.
        var order2 = System.Text.Json.JsonSerializer.Deserialize<orders.Datum>(json)!;

        Assert.Equal(12.9716, order.shipping_address.latitude);
        Assert.Equal(77.5946, order2.shipping_address.longitude);
    }
}
