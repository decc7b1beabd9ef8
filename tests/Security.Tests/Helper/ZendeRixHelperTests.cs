/*
 * Checks ZendeRixHelper helpers that need no database. It covers tax added to a net amount and
 * taken back out of a gross, and invoice numbers built from prefix, suffix, padding and a series
 * code and then stripped back. It also covers encrypted values read back under different key
 * names, and the lenient number and JSON readers that give zero, false or null for bad input.
 */
#nullable enable
using System.Security.Cryptography;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.cs;

namespace Security.Tests.Helper;

public class ZendeRixHelperTests
{
    [Fact]
    public void TaxOnNetAndTaxInsideGrossUndoEachOther()
    {
        // With tax included by default the result is the gross, 100 at 5% giving 105; includeTax:
        // false gives the tax alone, 5.
        Assert.Equal(105, ZendeRixHelper.TaxCalc(100, 5), 9);
        Assert.Equal(5, ZendeRixHelper.TaxCalc(100, 5, includeTax: false), 9);
        Assert.Equal(100, ZendeRixHelper.ReverseCalc(105, 5), 9);
        // A round trip at 18% must return the net to nine decimal places.
        Assert.Equal(37.49, ZendeRixHelper.ReverseCalc(ZendeRixHelper.TaxCalc(37.49, 18), 18), 9);
        // Split of a gross: the rounded parts add back to it exactly.
        var split = ZendeRixHelper.SplitAmountToNetAndTax(99.99, 18, 2);
        // 99.99 / 1.18 = 84.737..., rounded to 84.74, and the tax part 15.25 makes the pair sum
        // back to 99.99.
        Assert.Equal(new[] { 84.74, 15.25 }, split);
        Assert.Equal(99.99, split[0] + split[1], 9);
    }

    [Fact]
    public void InvoiceNumberTakesPrefixSuffixPaddingAndSeriesCode()
    {
        var f = new InvoiceNoFormat { PrefJnl = "JV", SuffJnl = "/X", MinDigits = 5, GpSep = "-", GpPos = "first" };
        // GpPos "first" puts the series code and separator ahead of the prefix, and 42 is padded
        // to MinDigits as 00042.
        Assert.Equal("DXB-JV00042/X", ZendeRixHelper.FormatInvoiceNo(f, VoucherRefMode.journal, "42", "DXB"));
        // The stripped number may keep its padding, so leading zeros are trimmed before comparing.
        Assert.Equal("42", ZendeRixHelper.StripInvoiceNo(f, VoucherRefMode.journal, "DXB-JV00042/X", "DXB").TrimStart('0'));
        f.GpPos = "last";
        // A number longer than MinDigits is kept whole, and "last" moves the series code after the
        // suffix.
        Assert.Equal("JV1234567/X-DXB", ZendeRixHelper.FormatInvoiceNo(f, VoucherRefMode.journal, "1234567", "DXB"));
        // A counter with no prefix field of its own gets only the padding; blank stays blank.
        Assert.Equal("00007", ZendeRixHelper.FormatInvoiceNo(f, VoucherRefMode.AccNo, "7", ""));
        Assert.Equal("", ZendeRixHelper.FormatInvoiceNo(f, VoucherRefMode.journal, "", "DXB"));
    }

    [Fact]
    public void EncryptedValueReadsBackWhateverKeyNameTheReaderPasses()
    {
        // Login passwords are written under "ENCRYPTION_KEY_PLACEHOLDER" (PelbeVanUpdates) and read
        // under "REPLACE_WITH_PASSWORD_KEY" (PWA login) or "" (central SSO).
        string stored = ZendeRixHelper.Encrypt("s3cret-Ä", "ENCRYPTION_KEY_PLACEHOLDER");
        // Two encryptions of the same text differ, so stored values can only be matched through
        // Decrypt, not by comparing strings.
        Assert.NotEqual(stored, ZendeRixHelper.Encrypt("s3cret-Ä", "ENCRYPTION_KEY_PLACEHOLDER"));
        Assert.Equal("s3cret-Ä", ZendeRixHelper.Decrypt(stored, "REPLACE_WITH_PASSWORD_KEY"));
        Assert.Equal("s3cret-Ä", ZendeRixHelper.Decrypt(stored, ""));
        // The asserted bound is 45 characters for a 15-character password.
        Assert.True(ZendeRixHelper.Encrypt("short pass 15ch", "").Length <= 45); // fits login.pwd
        // A plain (v1) password is not readable as an encrypted one; callers catch and compare plain.
        Assert.ThrowsAny<Exception>(() => ZendeRixHelper.Decrypt("plainpwd", ""));
        // A well-formed Base64 value that is not valid cipher text must throw a
        // CryptographicException specifically.
        Assert.ThrowsAny<CryptographicException>(() => ZendeRixHelper.Decrypt(Convert.ToBase64String(new byte[20]), ""));
    }

    [Fact]
    public void BadNumbersReadAsZeroAndJsonCheckWantsObjectOrArray()
    {
        Assert.Equal(0, ZendeRixHelper.ToDouble(""));
        Assert.Equal(0, ZendeRixHelper.ToDouble((string?)null));
        Assert.Equal(0, "abc".ToDouble());
        // The comma is read as a grouping separator, not a decimal one.
        Assert.Equal(1234.5, "1,234.5".ToDouble());
        Assert.Equal(0, ZendeRixHelper.ConvertToInt("x12"));
        // 12.7 is cut to 12, not rounded, and the next value, beyond int range, reads as 0 instead
        // of overflowing.
        Assert.Equal(12, "12.7".ConvertToInt());
        Assert.Equal(0, "99999999999".ConvertToInt());
        Assert.True(ZendeRixHelper.IsValidJson("{\"a\":1}"));
        Assert.True(ZendeRixHelper.IsValidJson("[]"));
        // A bare number is valid JSON but is refused here; only an object or an array passes.
        Assert.False(ZendeRixHelper.IsValidJson("12"));
        Assert.False(ZendeRixHelper.IsValidJson("{\"a\":"));
        Assert.Null(ZendeRixHelper.TryDeserialize<InvoiceNoFormat>("{broken"));
    }
}
