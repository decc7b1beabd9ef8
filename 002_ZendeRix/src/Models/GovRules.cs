using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The government rules of the business (PelbevanPref._govRules, the `pelbevan_pref` row of
    /// mode 'GovRules'): the tax system and country, the default tax rate, the start of the
    /// financial year, the countries and their state codes, professional tax and the GSTIN and
    /// e-invoice/e-way bill details.
    /// </summary>
    public partial class GovRules : ObservableObject
    {
        /// <summary>"GST" or "VAT" ("" when none is chosen).</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TaxTypeGSTIN), nameof(TaxTypeVAT), nameof(TaxTypeVATSaudi))]
        public partial string TaxType { get; set; } = "";

        /// <summary>The country whose tax rules apply, as named in the country lists (e.g. "India", "Saudi Arabia").</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TaxCountryIndia), nameof(TaxTypeVATSaudi))]
        public partial string TaxCountry { get; set; } = "";

        /// <summary>The tax rate a new item takes.</summary>
        [ObservableProperty]
        public partial double DefaultTaxPercent { get; set; }

        /// <summary>Month (1-12) the financial year starts in.</summary>
        [ObservableProperty]
        [DefaultValue(4)]
        public partial int FYStartM { get; set; } = 4;

        /// <summary>Day of the month the financial year starts on.</summary>
        [ObservableProperty]
        [DefaultValue(1)]
        public partial int FYStartD { get; set; } = 1;

        /// <summary>Export sales carry no tax.</summary>
        [ObservableProperty]
        [DefaultValue(true)]
        public partial bool ExportZeroRated { get; set; } = true;

        /// <summary>The countries with their states (state codes as the tax returns use them).</summary>
        [ObservableProperty]
        public partial StateCodesList countryCode { get; set; } = new();

        /// <summary>The professional-tax slabs a staff member can be put under.</summary>
        [ObservableProperty]
        public partial List<ProTax> proTax { get; set; } = new();

        /// <summary>The business's GSTIN and its e-invoice and e-way bill access.</summary>
        [ObservableProperty]
        public partial GstinInfo gstinInfo { get; set; } = new();

        [JsonIgnore]
        public bool TaxTypeGSTIN => string.Equals((TaxType ?? "").Trim(), "GST", StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public bool TaxTypeVAT => string.Equals((TaxType ?? "").Trim(), "VAT", StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public bool TaxCountryIndia => string.Equals((TaxCountry ?? "").Trim(), "India", StringComparison.OrdinalIgnoreCase);

        /// <summary>VAT under the Saudi (ZATCA) rules.</summary>
        [JsonIgnore]
        public bool TaxTypeVATSaudi => TaxTypeVAT && string.Equals((TaxCountry ?? "").Trim(), "Saudi Arabia", StringComparison.OrdinalIgnoreCase);

        /// <summary>An independent copy (through JSON, as the rules are stored), for editing without touching the shared rules.</summary>
        public GovRules DeepCopy()
        {
            string json = JsonConvert.SerializeObject(this, ZendeRixHelper.JsonSettings);
            GovRules copy = JsonConvert.DeserializeObject<GovRules>(json, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }) ?? new GovRules();
            copy.countryCode._tempSingle = countryCode._tempSingle;
            return copy;
        }
    }

    /// <summary>A professional-tax slab: the monthly tax for salaries from From up to To (0 = no limit).</summary>
    public class ProTax
    {
        public string name { get; set; } = "";
        public double From { get; set; }
        public double To { get; set; }
        public double Amount { get; set; }

        public override string ToString() => name;
    }

    /// <summary>
    /// The business's GST registration (userInfo: the seller details sent on e-invoices) and the
    /// access to the e-invoice and e-way bill services.
    /// </summary>
    public partial class GstinInfo
    {
        public string gstin { get; set; } = "";

        // e-invoice (IRP) login.
        public string username { get; set; } = "";
        public string passowrd { get; set; } = "";

        public bool EinvoiceAllow { get; set; }
        public bool EwbAllow { get; set; }

        /// <summary>Reverse charge may be chosen on bills.</summary>
        public bool AllowRCM { get; set; }

        /// <summary>Invoice value above which an inter-state B2C sale is B2CL (0 = the standard 100000).</summary>
        public double B2clThreshold { get; set; }

        // e-way bill login; the e-invoice login is used when these are empty.
        public string ewbUsername { get; set; } = "";
        public string ewbPassword { get; set; } = "";

        /// <summary>The NIC public key: when set the e-way bill API is called directly at ewbApiBaseUrl.</summary>
        public string ewbPublicKey { get; set; } = "";
        public string ewbApiBaseUrl { get; set; } = "";

        /// <summary>The endpoints of the e-way bill provider used when no NIC key is set.</summary>
        public EwbApiSet ewbApiSet { get; set; } = new();

        public GstinEInvoiceModel.GstinUserInfo userInfo { get; set; } = new();

        /// <summary>
        /// The base address of the GST e-invoice (IRP) API the IRN is asked from (e.g. the NIC
        /// e-invoice API or the GSP's); IRNs are not asked for while it is empty.
        /// </summary>
        public string einvApiBaseUrl { get; set; } = "";
    }

    /// <summary>The e-way bill provider's base address and the path of each call.</summary>
    public class EwbApiSet
    {
        public string baseURL { get; set; } = "";
        public string GetToken { get; set; } = "";
        public string GenerateEwb { get; set; } = "";
        public string CancelEwb { get; set; } = "";
        public string UpdateVehicle { get; set; } = "";
        public string GetEwbByEwbNo { get; set; } = "";
    }
}
