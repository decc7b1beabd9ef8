/*
 * Checks that a saved stock transfer line's unit survives ShallowCopy and EnsureQtyUnitsForEdit
 * when no item is selected.
 */
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace Security.Tests.Models;

public class StockTransferLineTests
{
    [Fact]
    public void SavedLineKeepsItsUnitWhenEditedBeforeAnItemIsSelected()
    {
        var line = new StockTransSingle { uid = "2001", itemname = "Rice", quantity = 2 };
        line.moredetails.UoM = new ZendeRix.Models.SalesModel.InvoiceDataQtyUnits { UoM = "BOX", Conv = 12 };

        var edit = line.ShallowCopy();
        // Runs on the copy, so the BOX unit and its conversion of 12 must pass through both steps.
        edit.EnsureQtyUnitsForEdit();

        Assert.Equal("BOX", edit.moredetails.UoM?.UoM);
        Assert.Equal(12, edit.moredetails.UoM!.Conv);
    }
}
