using EinvoiceAuth;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Helper;

/// <summary>
/// GSTIN lookup for the supplier and stock-location screens: reads the taxpayer's details
/// through the web service (PelbeVanWebHelper.GstinLookupAsync), asks before they fill the form,
/// and reports a contact mobile entered for a GSTIN back to the service.
/// </summary>
public static class GstinLookupHelper
{
    /// <summary>The taxpayer details a lookup gives, with the state's name for its code.</summary>
    public class GstinDetails
    {
        public string gstin { get; set; } = "";
        public string tradeName { get; set; } = "";
        public string legalName { get; set; } = "";
        public string addrBnm { get; set; } = "";
        public string addrBno { get; set; } = "";
        public string addrFlno { get; set; } = "";
        public string addrSt { get; set; } = "";
        public string addrLoc { get; set; } = "";
        public string addrPncd { get; set; } = "";
        public string stateCode { get; set; } = "";
        public string stateName { get; set; } = "";
    }

    /// <summary>The lookup is offered where the tax is GST.</summary>
    public static bool CanLookup => PelbevanPref._govRules?.TaxTypeGSTIN ?? false;

    /// <summary>
    /// The details of the GSTIN for the given entry section ("supplier", "location" ...); null,
    /// after telling the user why, when there is no GSTIN or the service has no details.
    /// </summary>
    public static async Task<GstinDetails?> LookupAsync(string gstin, string section)
    {
        if (string.IsNullOrWhiteSpace(gstin))
        {
            MessageBox2.GetService().ShowN("Enter the GSTIN first.", "GSTIN");
            return null;
        }
        var outcome = await PelbeVanWebHelper.GstinLookupAsync(gstin, section);
        var d = outcome?.Data;
        if (d == null || !d.HasValidData)
        {
            MessageBox2.GetService().ShowE(outcome?.Error ?? "No details found for this GSTIN.", "GSTIN");
            return null;
        }
        return new GstinDetails
        {
            gstin = d.gstin ?? "",
            tradeName = d.tradeName ?? "",
            legalName = d.legalName ?? "",
            addrBnm = d.addrBnm ?? "",
            addrBno = d.addrBno ?? "",
            addrFlno = d.addrFlno ?? "",
            addrSt = d.addrSt ?? "",
            addrLoc = d.addrLoc ?? "",
            addrPncd = d.addrPncd ?? "",
            stateCode = d.stateCode ?? "",
            stateName = StateName(d.stateCode),
        };
    }

    /// <summary>Shows the details found and asks whether they should fill the form.</summary>
    public static async Task<bool> ConfirmFillAsync(GstinDetails data)
    {
        if (data == null) return false;
        string name = !string.IsNullOrWhiteSpace(data.tradeName) ? data.tradeName : data.legalName;
        string text = $"{data.gstin}\n{name}\n{AddressLine(data)}" +
                      (string.IsNullOrWhiteSpace(data.stateName) ? "" : "\n" + data.stateName) +
                      "\n\nFill these details?";
        var answer = await MessageBox2.GetService().ShowMD(text, "GSTIN details", MessageBoxButton.YesNo, MessageBoxImage.Question);
        return answer == MessageBoxResult.Yes;
    }

    /// <summary>The address parts in one line, e.g. "12, First Floor, Rose Building, MG Road, Kochi" (blank parts left out).</summary>
    public static string AddressLine(GstinDetails data)
    {
        if (data == null) return "";
        return string.Join(", ", new[] { data.addrBno, data.addrFlno, data.addrBnm, data.addrSt, data.addrLoc }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim()));
    }

    /// <summary>Reports the contact mobile entered for a GSTIN to the service (in the background; nothing when either is blank).</summary>
    public static void ReportContactMobile(string gstin, string section, string mobile)
    {
        if (string.IsNullOrWhiteSpace(gstin) || string.IsNullOrWhiteSpace(mobile)) return;
        _ = PelbeVanWebHelper.GstinReportMobileAsync(gstin, section, mobile);
    }

    private static string StateName(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "";
        var india = PelbevanPref._govRules?.countryCode?.countryList?
            .FirstOrDefault(x => string.Equals(x.country, "india", StringComparison.OrdinalIgnoreCase));
        return india?.list?.FirstOrDefault(x => x.code == code)?.name ?? "";
    }
}
