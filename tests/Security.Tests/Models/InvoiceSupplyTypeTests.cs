using ZendeRix.Constants;
using ZendeRix.Models.SalesModel;

namespace Security.Tests.Models;

/// <summary>The bill's "Supply type" list (ApplySupplyTypeChoice, as the sales desk calls it on a pick).</summary>
public class InvoiceSupplyTypeTests
{
    [Fact]
    public void SezPickedAfterExportChargesTheLineTaxAgain()
    {
        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
        var line = new InvoiceData { price = 100, qty = 1, Tax = 18 };
        inv.Data.Add(line);

        inv.Shipmentx.SupTyp = "EXPWP";
        inv.ApplySupplyTypeChoice();
        Assert.Equal(0, line.Tax, 9);

        inv.Shipmentx.SupTyp = "SEZWP";
        inv.ApplySupplyTypeChoice();
        Assert.Equal(18, line.Tax, 9);
    }
}
