using System.Globalization;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;

namespace Security.Tests.Transport;

/// <summary>
/// Transport: the driver link's phone location. The app sends latitude and longitude as
/// JSON numbers; a server whose culture writes a decimal comma must still read them.
/// </summary>
public class TransportDriverTests
{
    [Fact]
    public void A_drivers_location_is_read_on_a_server_with_a_decimal_comma()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var at = new DateTime(2026, 12, 14, 9, 30, 0);
            var point = TransportStepPoint.From(JObject.Parse("{\"lat\": 12.971599, \"lng\": 77.594566, \"acc\": 8.4}"), at);

            Assert.NotNull(point);
            Assert.Equal(12.971599, point!.Lat);
            Assert.Equal(77.594566, point.Lng);
            Assert.Equal(8, point.Acc);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
