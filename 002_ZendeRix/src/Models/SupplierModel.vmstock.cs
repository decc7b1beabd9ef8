using Newtonsoft.Json;
using ZendeRix.Constants;

namespace ZendeRix.Models
{
    public partial class SupplierModel
    {
        /// <summary>
        /// What the purchase and supplier screens keep on a supplier besides its row: whether it
        /// may be edited, whether its balance is being read, whether it stands for a customer,
        /// and its mobile number split into dialling code and number.
        /// </summary>
        public partial class Supplier_model
        {
            private bool _accBalLoading;

            /// <summary>False for the built-in "Local Purchase" supplier, which cannot be edited or disabled.</summary>
            [JsonIgnore] public bool CanEdit { get; set; } = true;

            /// <summary>The account balance (AccBal) is being read.</summary>
            [JsonIgnore]
            public bool AccBalLoading
            {
                get => _accBalLoading;
                set { if (_accBalLoading == value) return; _accBalLoading = value; OnPropertyChanged(); }
            }

            /// <summary>"Supplier", or "Customer" for a customer listed as a supplier.</summary>
            [JsonIgnore] public string Type { get; set; } = "Supplier";

            /// <summary>Name changes may be translated (set once the supplier screen has loaded it).</summary>
            [JsonIgnore] public bool canTranslate { get; set; }

            /// <summary>The dialling code part of SupplierMob ("+91"); setting it rebuilds SupplierMob.</summary>
            [JsonIgnore]
            public string MobileCountryCode
            {
                get => SplitMobile(SupplierMob).code;
                set
                {
                    var number = SplitMobile(SupplierMob).number;
                    SupplierMob = (value ?? "").Trim() + number;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(SupplierMob));
                }
            }

            /// <summary>The number part of SupplierMob without the dialling code; setting it rebuilds SupplierMob.</summary>
            [JsonIgnore]
            public string MobileNumber
            {
                get => SplitMobile(SupplierMob).number;
                set
                {
                    var code = SplitMobile(SupplierMob).code;
                    SupplierMob = code + (value ?? "").Replace(" ", "");
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(SupplierMob));
                }
            }

            /// <summary>
            /// A leading "+code" of the known dialling codes (longest first; else up to 4 digits)
            /// and the rest of the number.
            /// </summary>
            private static (string code, string number) SplitMobile(string mobile)
            {
                string cleaned = (mobile ?? "").Replace(" ", "").Replace("-", "");
                if (!cleaned.StartsWith("+")) return ("", cleaned);
                var hit = CountryCodes.CountryCodeList.Select(c => c.Code.Replace("+", ""))
                    .OrderByDescending(c => c.Length)
                    .FirstOrDefault(c => c.Length > 0 && cleaned.StartsWith("+" + c));
                if (hit != null) return ("+" + hit, cleaned.Substring(hit.Length + 1));
                int i = 1;
                while (i < cleaned.Length && i <= 4 && char.IsDigit(cleaned[i])) i++;
                return i > 1 ? (cleaned.Substring(0, i), cleaned.Substring(i)) : ("", cleaned);
            }
        }

        /// <summary>A supplier merged into another keeps the id and name of the one it went into; allowInv lists it with the customers too.</summary>
        public partial class supplier_moredetails
        {
            public string MergedtoSupId { get; set; } = "";
            public string MergedtoSupName { get; set; } = "";

            /// <summary>The supplier may also be picked as a customer (listed with the customers).</summary>
            public bool allowInv { get; set; }
        }
    }
}
