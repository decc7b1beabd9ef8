namespace ZendeRix.Models.SalesModel;

/// <summary>
/// Whether a customer is abroad, against the company's tax country (GovRules.TaxCountry): a
/// foreign customer's bill is an export. Either country unknown gives no answer.
/// </summary>
public static class CustomerCountry
{
    /// <summary>The company's country as set in the tax settings ("" when not set).</summary>
    public static string BaseCountry => (PelbevanPref._govRules?.TaxCountry ?? "").Trim();

    /// <summary>
    /// True when the customer's country differs from the company's, false when it is the same,
    /// null when either is not set.
    /// </summary>
    public static bool? IsForeign(CusMores? mores)
    {
        string country = (mores?.Country ?? "").Trim();
        string baseCountry = BaseCountry;
        if (country.Length == 0 || baseCountry.Length == 0) return null;
        return !string.Equals(country, baseCountry, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The notice shown while the company's country is not set (exports can't be told apart), else null.</summary>
    public static string? BaseCountryWarning()
        => BaseCountry.Length == 0
            ? "The company's country is not set in Settings, so foreign customers are not billed as exports."
            : null;
}
