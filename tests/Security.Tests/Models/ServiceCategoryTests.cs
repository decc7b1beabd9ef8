/*
 * Checks that a service add-on priced with tax reads back from Newtonsoft JSON with both prices
 * intact.
 */
using Newtonsoft.Json;
using ZendeRix.Models;

namespace Security.Tests.Models;

public class ServiceCategoryTests
{
    [Fact]
    public void SavedAddonReadsBackWithItsPriceWithTax()
    {
        var addon = new ItemsModel.ServiceCategory { Vat = 5, Desc = "Cheese" };
        addon.Price = 105;
        // 105 at 5% VAT: 105 / 1.05 = 100.
        Assert.Equal(100, addon.PriceWithoutTax, 9);

        var read = JsonConvert.DeserializeObject<ItemsModel.ServiceCategory>(JsonConvert.SerializeObject(addon))!;

        Assert.Equal(105, read.Price, 9);
        Assert.Equal(100, read.PriceWithoutTax, 9);
    }
}
