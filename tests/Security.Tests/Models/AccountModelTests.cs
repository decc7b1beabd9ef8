/*
 * Checks that an AllAccounts given only an id reports whether it is a virtual tax account, whether
 * it is input, which tax it carries and its rate. An id with no rate, a plain code and an empty id
 * must all read as not virtual, with rate zero.
 */
using ZendeRix.Models;

namespace Security.Tests.Models;

/// <summary>
/// Virtual tax accounts are known by their id alone: OP/IP (output or input), the tax, the rate.
/// </summary>
public class AccountModelTests
{
    [Theory]
    [InlineData("OPCGST9", true, false, "CGST", 9)]
    [InlineData("IPSGST2.5", true, true, "SGST", 2.5)]
    [InlineData("IPIGST18", true, true, "IGST", 18)]
    [InlineData("OPVAT5", true, false, "VAT", 5)]
    [InlineData("IPCESS1", true, true, "CESS", 1)]
    [InlineData("OPCGST", false, false, "", 0)]
    [InlineData("C0012", false, false, "", 0)]
    [InlineData("", false, false, "", 0)]
    public void VirtualTaxAccountIsReadFromItsId(string id, bool isVirtual, bool isInput, string tax, double rate)
    {
        var acc = new AllAccounts { id = id };

        Assert.Equal(isVirtual, acc.IsVirtual);
        Assert.Equal(isInput, acc.IsVirtualInput);
        // Each of the five tax flags is expected true only for the row's own tax, so a row with an
        // empty tax expects all five false.
        Assert.Equal(tax == "CGST", acc.IsVirtualCGST);
        Assert.Equal(tax == "SGST", acc.IsVirtualSGST);
        Assert.Equal(tax == "IGST", acc.IsVirtualIGST);
        Assert.Equal(tax == "VAT", acc.IsVirtualVAT);
        Assert.Equal(tax == "CESS", acc.IsVirtualCess);
        // Precision 9 compares to nine decimal places, so the 2.5 in "IPSGST2.5" must come back as
        // 2.5, not rounded.
        Assert.Equal(rate, acc.IsVirtualValue, 9);
    }
}
