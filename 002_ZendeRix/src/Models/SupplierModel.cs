using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    /// <summary>Suppliers: the `supplier` rows, their details, and the list the screens share.</summary>
    public partial class SupplierModel
    {
        /// <summary>The suppliers loaded for the session.</summary>
        public static SupplierList_model _SupplierList = new();

        /// <summary>A supplier (`supplier` row).</summary>
        public partial class Supplier_model : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged([CallerMemberName] string propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            private bool _isSelect;

            public string SupplierId { get; set; } = "";
            public string Supplier { get; set; } = "";
            public string Detail { get; set; } = "";
            public double Opening { get; set; }
            public DateTime OpeningDate { get; set; } = DateTime.Today;
            public string ShopAddress { get; set; } = "";
            public string ShopName { get; set; } = "";
            public string SupplierEmail { get; set; } = "";
            public string SupplierMob { get; set; } = "";
            public string GST { get; set; } = "";
            public string status { get; set; } = "Active";
            public supplier_moredetails moredetails { get; set; } = new();

            /// <summary>The supplier's account balance, when loaded.</summary>
            [JsonIgnore] public double AccBal { get; set; }
            [JsonIgnore] public bool IsSelect { get => _isSelect; set { if (_isSelect == value) return; _isSelect = value; OnPropertyChanged(); SupplierChanged?.Invoke(this); } }
            /// <summary>Raised when the supplier is ticked or unticked.</summary>
            public event Action<Supplier_model> SupplierChanged;
            /// <summary>The supplier is not disabled.</summary>
            [JsonIgnore] public bool IsActive => !(status ?? "").StartsWith("Disable", StringComparison.OrdinalIgnoreCase);

            public override string ToString() => Supplier ?? "";

            private Dictionary<string, object?> DbParameters() => new()
            {
                ["@SupplierId"] = SupplierId ?? "",
                ["@Supplier"] = Supplier ?? "",
                ["@detail"] = Detail ?? "",
                ["@Opening"] = Opening,
                ["@OpeningDate"] = OpeningDate,
                ["@ShopAddress"] = ShopAddress ?? "",
                ["@ShopName"] = ShopName ?? "",
                ["@SupplierEmail"] = SupplierEmail ?? "",
                ["@SupplierMob"] = SupplierMob ?? "",
                ["@GST"] = GST ?? "",
                ["@status"] = string.IsNullOrEmpty(status) ? "Active" : status,
                ["@moredetails"] = JsonConvert.SerializeObject(moredetails ?? new supplier_moredetails()),
            };

            /// <summary>
            /// Stores the supplier: a new one under the next account number, one with an id over
            /// its row. False when nothing was written.
            /// </summary>
            public async Task<bool> SaveSupplier()
            {
                try
                {
                    if (string.IsNullOrEmpty(SupplierId))
                    {
                        var n = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.AccNo, true);
                        SupplierId = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.AccNo, n);
                        if (string.IsNullOrEmpty(SupplierId)) return false;
                        bool added = await PelbeVanDb.MySQLWorkAsync(
                            "INSERT INTO `supplier` (`SupplierId`,`Supplier`,`detail`,`Opening`,`OpeningDate`,`ShopAddress`,`ShopName`,`SupplierEmail`,`SupplierMob`,`GST`,`status`,`moredetails`) " +
                            "VALUES (@SupplierId,@Supplier,@detail,@Opening,@OpeningDate,@ShopAddress,@ShopName,@SupplierEmail,@SupplierMob,@GST,@status,@moredetails);", DbParameters());
                        if (!added) SupplierId = "";
                        return added;
                    }
                    return await PelbeVanDb.MySQLWorkAsync(
                        "UPDATE `supplier` SET `Supplier`=@Supplier, `detail`=@detail, `Opening`=@Opening, `OpeningDate`=@OpeningDate, `ShopAddress`=@ShopAddress, `ShopName`=@ShopName, " +
                        "`SupplierEmail`=@SupplierEmail, `SupplierMob`=@SupplierMob, `GST`=@GST, `status`=@status, `moredetails`=@moredetails WHERE `SupplierId`=@SupplierId;", DbParameters());
                }
                catch
                {
                    return false;
                }
            }

            public Supplier_model ShallowCopy()
            {
                var copy = (Supplier_model)MemberwiseClone();
                copy.PropertyChanged = null;
                copy.moredetails = moredetails?.ShallowCopy() ?? new supplier_moredetails();
                return copy;
            }

            public void Dispose()
            {
                SupplierId = ""; Supplier = ""; Detail = ""; Opening = 0; OpeningDate = DateTime.Today; ShopAddress = ""; ShopName = "";
                SupplierEmail = ""; SupplierMob = ""; GST = ""; status = "Active"; AccBal = 0; IsSelect = false;
                moredetails = new supplier_moredetails();
                OnPropertyChanged(string.Empty);
            }

            // What the purchase and supplier screens keep on a supplier besides its row: whether it
            // may be edited, whether its balance is being read, whether it stands for a customer,
            // and its mobile number split into dialling code and number.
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

        /// <summary>
        /// A supplier's further details (the `moredetails` JSON): address parts, country, tags and
        /// contact people. Keys this class does not name are kept as read.
        /// </summary>
        public partial class supplier_moredetails
        {
            public string BuildingNo { get; set; } = "";
            public string Street { get; set; } = "";
            public string Place { get; set; } = "";
            public string State { get; set; } = "";
            public string StateCode { get; set; } = "";
            public string Pincode { get; set; } = "";
            public string Country { get; set; } = "";
            public string CountryISO2 { get; set; } = "";
            public string CountryISO3 { get; set; } = "";
            public string refer { get; set; } = "";
            public string CreditOrDebit { get; set; } = "";
            public string idx { get; set; } = "";
            public List<string> Tags { get; set; } = new();
            public List<SupplierContact> Contacts { get; set; } = new();

            /// <summary>Being typed on the supplier screen: a tag and a contact person.</summary>
            [JsonIgnore] public string TagText { get; set; } = "";
            [JsonIgnore] public SupplierContact ContactTemp { get; set; } = new();

            /// <summary>The countries to choose from, and the one chosen (kept in step with Country and its ISO codes).</summary>
            [JsonIgnore] public List<CountrySingle> CountryList => PelbevanPref._govRules?.countryCode?.countryList ?? new List<CountrySingle>();
            [JsonIgnore]
            public CountrySingle SelectedCountry
            {
                get => CountryList.FirstOrDefault(x => x.ISO2 == CountryISO2 || x.country == Country);
                set
                {
                    Country = value?.country ?? "";
                    CountryISO2 = value?.ISO2 ?? "";
                    CountryISO3 = value?.ISO3 ?? "";
                }
            }

            [JsonExtensionData]
            public IDictionary<string, Newtonsoft.Json.Linq.JToken> Values { get; set; } = new Dictionary<string, Newtonsoft.Json.Linq.JToken>();

            /// <summary>Adds the typed tag (once) and clears the box.</summary>
            public void AddTagList()
            {
                string tag = (TagText ?? "").Trim();
                if (tag.Length > 0 && !Tags.Contains(tag, StringComparer.OrdinalIgnoreCase)) Tags.Add(tag);
                TagText = "";
            }

            public void RemoveTag(string tag) => Tags.RemoveAll(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));

            /// <summary>Adds the contact being typed when it has a name or a number, and starts a new one.</summary>
            public void AddContactDetails()
            {
                if (ContactTemp != null && (!string.IsNullOrWhiteSpace(ContactTemp.Name) || !string.IsNullOrWhiteSpace(ContactTemp.Mobile)))
                    Contacts.Add(ContactTemp);
                ContactTemp = new SupplierContact();
            }

            /// <summary>Sets the chosen country again from the stored codes (after the country list was loaded).</summary>
            public void ReloadCountry()
            {
                var c = CountryList.FirstOrDefault(x => x.ISO2 == CountryISO2 || x.country == Country);
                if (c != null) SelectedCountry = c;
            }

            public supplier_moredetails ShallowCopy()
            {
                var copy = (supplier_moredetails)MemberwiseClone();
                copy.Tags = Tags.ToList();
                copy.Contacts = Contacts.Select(x => x.ShallowCopy()).ToList();
                copy.Values = new Dictionary<string, Newtonsoft.Json.Linq.JToken>(Values);
                return copy;
            }

            // A supplier merged into another keeps the id and name of the one it went into; allowInv lists it with the customers too.
            public string MergedtoSupId { get; set; } = "";

            public string MergedtoSupName { get; set; } = "";

            /// <summary>The supplier may also be picked as a customer (listed with the customers).</summary>
            public bool allowInv { get; set; }
        }

        /// <summary>A contact person at a supplier.</summary>
        public class SupplierContact
        {
            public string Name { get; set; } = "";
            public string Mobile { get; set; } = "";
            public string Email { get; set; } = "";
            public string Designation { get; set; } = "";
            public SupplierContact ShallowCopy() => (SupplierContact)MemberwiseClone();
        }

        /// <summary>
        /// The suppliers in memory. LoadSupplier reads them when the list was never read or the
        /// suppliers changed since (LastUpdated marks a change).
        /// </summary>
        public class SupplierList_model : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
        {
            private bool _loading;
            private IEnumerable<Supplier_model>? _vmSupplierList;
            private bool _isListLoading;

            /// <summary>A load for the supplier screen is running.</summary>
            public bool isListLoading { get => _isListLoading; set => SetProperty(ref _isListLoading, value); }

            public ObservableCollection<Supplier_model> Supplier { get; set; } = new();
            public IEnumerable<Supplier_model> ActiveSupplierList => Supplier.Where(x => !string.Equals(x.status, "Disable", StringComparison.OrdinalIgnoreCase) && !string.Equals(x.status, "Disabled", StringComparison.OrdinalIgnoreCase));
            /// <summary>The list the supplier screen shows: every supplier until the screen sets a filtered, sorted list.</summary>
            public IEnumerable<Supplier_model> vmSupplierList { get => _vmSupplierList ?? Supplier; set => SetProperty(ref _vmSupplierList, value); }
            /// <summary>Every supplier held, disabled ones included (the same collection as Supplier).</summary>
            public ObservableCollection<Supplier_model> All => Supplier;
            /// <summary>When the list was read; null makes the next LoadSupplier read it again.</summary>
            public DateTime? LastUpdatedTime { get; set; }

            /// <summary>Reads the suppliers unless they are already loaded.</summary>
            public async Task LoadSupplier()
            {
                if (LastUpdatedTime != null && Supplier.Count > 0) return;
                await SearchSupplier();
            }

            /// <summary>Reads every supplier again.</summary>
            public async Task SearchSupplier()
            {
                if (_loading) return;
                _loading = true;
                try
                {
                    var rows = await PelbeVanDb.MySQLSelectTAsync(
                        "SELECT `SupplierId`,`Supplier`,`detail`,`Opening`,`OpeningDate`,`ShopAddress`,`ShopName`,`SupplierEmail`,`SupplierMob`,`GST`,`status`,`moredetails` FROM `supplier` ORDER BY `Supplier`;",
                        r => new Supplier_model
                        {
                            SupplierId = r.SafeStr("SupplierId"),
                            Supplier = r.SafeStr("Supplier"),
                            Detail = r.SafeStr("detail"),
                            Opening = r.SafeDouble("Opening"),
                            OpeningDate = PelbeVanDb.MyGetDateTime(r, "OpeningDate") ?? DateTime.Today,
                            ShopAddress = r.SafeStr("ShopAddress"),
                            ShopName = r.SafeStr("ShopName"),
                            SupplierEmail = r.SafeStr("SupplierEmail"),
                            SupplierMob = r.SafeStr("SupplierMob"),
                            GST = r.SafeStr("GST"),
                            status = r.SafeStr("status"),
                            moredetails = ZendeRixHelper.TryDeserialize<supplier_moredetails>(r.SafeStr("moredetails") is { Length: > 0 } j ? j : "{}") ?? new supplier_moredetails(),
                        });
                    Supplier = new ObservableCollection<Supplier_model>(rows);
                    LastUpdatedTime = DateTime.Now;
                }
                finally
                {
                    _loading = false;
                }
            }

            /// <summary>Marks the suppliers as changed, so the next LoadSupplier reads them again.</summary>
            public Task LastUpdated()
            {
                LastUpdatedTime = null;
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// One supplier as a row of the supplier list's Excel export (001 ViewModel/SRM/Supplier):
        /// the columns in the order the sheet shows them.
        /// </summary>
        public class Supplier_ExelModel
        {
            public string Id { get; set; } = "";
            public string Supplier { get; set; } = "";
            public string ShopName { get; set; } = "";
            public string ShopAddress { get; set; } = "";
            public string SupplierMob { get; set; } = "";
            public string SupplierEmail { get; set; } = "";
            public string GST { get; set; } = "";
            public string Opening { get; set; } = "";
            public string detail { get; set; } = "";
            public string AccStatus { get; set; } = "";
        }
    }
}
