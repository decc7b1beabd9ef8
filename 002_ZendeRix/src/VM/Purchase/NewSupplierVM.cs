/*
 * Backs the supplier create and edit form. It loads the shared supplier list and can put a shallow
 * copy of an existing supplier into NewSupplier. It watches that object's mobile fields so that
 * entering a number another supplier already has offers to switch the form to that supplier. Each
 * time NewSupplier is replaced, the PropertyChanged subscription moves to the new object, so only
 * the current form object drives the duplicate check. While a supplier is being loaded,
 * _isLoadSupplier keeps the load's own field changes from starting that check. Saving writes a
 * user log, refreshes the shared list and closes the window, and the GSTIN lookup fills name,
 * address and country fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Models;
using static ZendeRix.Models.SupplierModel;

namespace ZendeRix.VM.Purchase
{
    /// <summary>
    /// Supplier Create/Edit ViewModel.
    /// Owns the supplier form + actions; the window keeps only UI concerns
    /// (close/error dialogs, focus, window lifecycle).
    /// </summary>
    public class NewSupplierVM : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// Country codes without the plus sign, sorted longest first so a prefix match in
        /// GetMobileNumberOnly tries a longer code before a shorter one it begins with; built on
        /// first use and then reused by every instance.
        /// </summary>
        private static List<string> _countryCodesCache;
        /// <summary>
        /// True while a supplier is being loaded into the form; CheckingSupplierDetails returns at
        /// once while it is set.
        /// </summary>
        private bool _isLoadSupplier;

        private static List<string> GetCountryCodesCache() =>
            _countryCodesCache ??= ZendeRix.Constants.CountryCodes.CountryCodeList
                .Select(cc => cc.Code.Replace("+", ""))
                .OrderByDescending(cc => cc.Length)
                .ToList();

        // Shared default: White Label Settings "Default Country Code".
        private static string GetDefaultMobileCountryCode()
        {
            // Takes the org rules' method result first, then its DefaultMobileCountryCode
            // property; a blank value falls back to "+91", and the result always starts with "+",
            // so "65" becomes "+65".
            string d = PelbevanPref._orgRules?.GetDefaultMobileCountryCode()
                    ?? PelbevanPref._orgRules?.DefaultMobileCountryCode ?? "";
            if (string.IsNullOrWhiteSpace(d)) d = "+91";
            return d.StartsWith("+") ? d : "+" + d;
        }

        // Tracks the supplier instance currently subscribed.
        private Supplier_model _subscribedSupplier;
        /// <summary>
        /// Backing field for NewSupplier; the getter creates it on first read, so NewSupplier never
        /// reads as null.
        /// </summary>
        private Supplier_model _newSupplier;

        public NewSupplierVM()
        {
            // Reading NewSupplier here creates the empty model through the getter, and subscribing
            // lets edits to it start the duplicate check; Initialize is started without being
            // awaited, so the constructor returns before the list has loaded.
            SubscribeSupplierPropertyChanged(this.NewSupplier);
            Initialize();
        }

        public NewSupplierVM(string SupplierId)
        {
            SubscribeSupplierPropertyChanged(this.NewSupplier);
            Initialize(SupplierId);
        }
        /// <summary>
        /// Given a non-empty id, replaces NewSupplier with a shallow copy of the matching supplier,
        /// or with a new empty model when none matches; the flag stays set across the copy and the
        /// side and country fix-ups.
        /// </summary>
        public async Task Initialize(string SupplierId = "")
        {
            await _SupplierList.LoadSupplier();
            if (!string.IsNullOrEmpty(SupplierId))
            {
                _isLoadSupplier = true;
                NewSupplier = _SupplierList.Supplier.Any(supplier => supplier.SupplierId == SupplierId)
                    ? _SupplierList.Supplier.FirstOrDefault(supplier => supplier.SupplierId == SupplierId)?.ShallowCopy() ?? new Supplier_model()
                    : new Supplier_model();
                ApplyOpeningSide();
                ApplySupplierCountrySelection();
                _isLoadSupplier = false;
            }
        }
        /// <summary>
        /// Detaches the handler from the previous supplier before attaching to the new one, so a
        /// replaced model stops starting checks; the supplier passed in must not be null.
        /// </summary>
        private void SubscribeSupplierPropertyChanged(Supplier_model supplier)
        {
            if (_subscribedSupplier != null)
                _subscribedSupplier.PropertyChanged -= OnNewSupplierPropertyChanged;

            _subscribedSupplier = supplier;
            _subscribedSupplier.PropertyChanged += OnNewSupplierPropertyChanged;
        }
        private void OnNewSupplierPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Supplier_model.SupplierMob) ||
                e.PropertyName == nameof(Supplier_model.MobileCountryCode) ||
                e.PropertyName == nameof(Supplier_model.MobileNumber))
            {
                // The task is discarded, so the check runs on without blocking the property change
                // that raised it.
                _ = CheckingSupplierDetails();
            }
        }
        private void ApplyOpeningSide()
        {
            // A negative opening such as -500 becomes "Cr" and a positive one "Dr"; a zero opening
            // leaves the current side unchanged.
            if (NewSupplier?.moredetails != null && NewSupplier.Opening != 0)
                NewSupplier.moredetails.CreditOrDebit = NewSupplier.Opening < 0 ? "Cr" : "Dr";
        }
        /// <summary>
        /// Looks up SelectedCountry by ISO2 code when one is stored, otherwise by country name; if
        /// nothing in CountryList matches, an entry built from the stored name and codes is added
        /// and selected so the saved country still shows.
        /// </summary>
        private void ApplySupplierCountrySelection()
        {
            if (!string.IsNullOrEmpty(NewSupplier.moredetails.Country))
            {
                if (!string.IsNullOrEmpty(NewSupplier.moredetails.CountryISO2))
                {
                    NewSupplier.moredetails.SelectedCountry = NewSupplier.moredetails.CountryList
                        .FirstOrDefault(x => x.ISO2 == NewSupplier.moredetails.CountryISO2);
                }
                else if (!string.IsNullOrEmpty(NewSupplier.moredetails.Country))
                {
                    NewSupplier.moredetails.SelectedCountry = NewSupplier.moredetails.CountryList
                        .FirstOrDefault(x => x.country == NewSupplier.moredetails.Country);
                }
                if (NewSupplier.moredetails.SelectedCountry == null)
                {
                    var country = new CountrySingle
                    {
                        country = NewSupplier.moredetails.Country,
                        ISO2 = NewSupplier.moredetails.CountryISO2,
                        ISO3 = NewSupplier.moredetails.CountryISO3
                    };
                    NewSupplier.moredetails.CountryList.Add(country);
                    NewSupplier.moredetails.SelectedCountry = country;
                }
            }
        }
        private string GetMobileNumberOnly(string fullNumber, List<string> countryCodes)
        {
            if (string.IsNullOrEmpty(fullNumber)) return "";
            // Strips spaces, dashes and parentheses first, so "+44 (20) 1234" becomes "+44201234",
            // and then removes a country prefix.
            var cleanNumber = fullNumber.Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "");
            if (cleanNumber.StartsWith("+"))
            {
                foreach (var countryCode in countryCodes)
                {
                    // Codes are tried longest first; "+44201234" with "44" as the longest matching
                    // code gives "201234".
                    if (cleanNumber.StartsWith("+" + countryCode))
                        return cleanNumber.Substring(countryCode.Length + 1);
                }
                // No listed code matched: the "+" and up to four following digits are dropped, so
                // "+99912345" gives "2345".
                int i = 1;
                while (i < cleanNumber.Length && i <= 4 && char.IsDigit(cleanNumber[i]))
                {
                    i++;
                }
                return cleanNumber.Substring(i);
            }

            // Without "+", the default code is cut only from a longer number that starts with it:
            // with "+91", "919876543210" gives "9876543210", while "91" alone stays as it is.
            var defaultCode = GetDefaultMobileCountryCode().Replace("+", "");
            if (!string.IsNullOrWhiteSpace(defaultCode) && cleanNumber.Length > defaultCode.Length && cleanNumber.StartsWith(defaultCode))
                return cleanNumber.Substring(defaultCode.Length);

            return cleanNumber;
        }
        public async Task CheckingSupplierDetails()
        {
            if (_isLoadSupplier) return;
            // The check works on SupplierMob only, although changes to the other two mobile fields
            // also start it.
            var searchNum = NewSupplier.SupplierMob;
            if (string.IsNullOrEmpty(searchNum)) return;

            var codes = GetCountryCodesCache();
            var searchNumOnly = GetMobileNumberOnly(searchNum, codes);
            // A number that reduces to nothing, such as a lone "+" and digits, is not compared.
            if (string.IsNullOrEmpty(searchNumOnly)) return;

            // Compares normalised numbers and skips the supplier with the same id (trimmed,
            // case-insensitive), so a supplier being edited never matches itself.
            var existingSupplier = _SupplierList.Supplier.FirstOrDefault(supplier =>
                !string.IsNullOrEmpty(supplier.SupplierMob) &&
                GetMobileNumberOnly(supplier.SupplierMob, codes) == searchNumOnly &&
                !string.Equals(supplier.SupplierId?.Trim(), NewSupplier.SupplierId?.Trim(), StringComparison.OrdinalIgnoreCase));

            if (existingSupplier != null)
            {
                var result = await MessageBox2.GetService().ShowMD("Do you want to Update this supplier", "This number already registered\n", MessageBoxButton.YesNoCancel);
                // Only a Yes loads the other supplier; No and Cancel leave the form as it is.
                if (result == MessageBoxResult.Yes)
                {
                    await LoadSupplierDetails(existingSupplier.SupplierId!);
                }
            }
        }
        /// <summary>
        /// Reloads the shared list before the lookup so the copy reflects the latest data; if the
        /// id isn't found, the form stays unchanged.
        /// </summary>
        private async Task LoadSupplierDetails(string supplierId)
        {
            _isLoadSupplier = true;
            await _SupplierList.LoadSupplier();
            var supplier = _SupplierList.Supplier.FirstOrDefault(s => s.SupplierId == supplierId);

            if (supplier != null)
            {
                NewSupplier = supplier.ShallowCopy();
                ApplyOpeningSide();
                ApplySupplierCountrySelection();
                // Raised again after the Cr/Dr and country fix-ups so bindings read the adjusted
                // object.
                OnPropertyChanged(nameof(NewSupplier));
            }
            _isLoadSupplier = false;
        }

        /// <summary>MVVM-clean close signal: assigned by the window code-behind to close itself.</summary>
        public Action CloseWindow { get; set; }

        public Supplier_model NewSupplier
        {
            get => _newSupplier ??= new Supplier_model();
            // Assigning the same instance does nothing; a new instance takes over the change
            // subscription and gets canTranslate set, so it must not be null.
            set
            {
                if (!ReferenceEquals(_newSupplier, value))
                {
                    _newSupplier = value;
                    SubscribeSupplierPropertyChanged(_newSupplier);
                    _newSupplier.canTranslate = true;
                    OnPropertyChanged(nameof(NewSupplier));
                }
            }
        }

        /// <summary>
        /// Each read of a command property builds a new command object.
        /// </summary>
        public ICommand NewTagCommand =>
            new RelayCommand(_ => NewSupplier.moredetails.AddTagList());

        public IAsyncCommand SaveSupplierCommand => new RelayCommandAsync(async _ =>
        {
            // Whether this is an edit is captured before SaveSupplier runs, from whether the model
            // already had an id.
            bool SupplierEdit = !string.IsNullOrEmpty(NewSupplier.SupplierId);
            if (await NewSupplier.SaveSupplier())
            {
                // Every step below runs only after a successful save; on failure the window stays
                // open.
                await PelbeVanItemHelper.InsertUserLogs(NewSupplier.SupplierId, NewSupplier.Opening
                    , "Supplier", "supplier", "Supplier", SupplierEdit);
                ZendeRix.Helper.GstinLookupHelper.ReportContactMobile(NewSupplier.GST, "supplier", NewSupplier.SupplierMob);
                // A copy is stored so later assignments to the form object don't change the value
                // kept in InvetoryModel.
                InvetoryModel._supplierModel = NewSupplier.ShallowCopy();
                // The shared supplier list reads the suppliers again on its next load.
                await _SupplierList.LastUpdated();
                MessageBox2.GetService().ShowS("Supplier save Successfully", "", 2);
                CloseWindow?.Invoke();
            }
        });

        public ICommand NewCountryCommand => new RelayCommand(_ => PelbeVanMainHelper2.GetService().OpenCreateCountryCode());
        public ICommand NewContactDetailsCommand => new RelayCommand(_ => NewSupplier.moredetails.AddContactDetails());
        public ICommand DeleteTagCommand => new RelayCommand<string>(a => NewSupplier.moredetails.RemoveTag(a));

        public bool ShowGSTINDetails => GstinLookupHelper.CanLookup;
        public IAsyncCommand GSTINDetialsCommand => new RelayCommandAsync(_ => GetGSTINDetails());
        /// <summary>Looks up the GSTIN and, once confirmed, fills the supplier details via GstinLookupHelper.</summary>
        public async Task GetGSTINDetails()
        {
            var data = await GstinLookupHelper.LookupAsync(NewSupplier.GST, "supplier");
            if (data == null) return;
            // Nothing changes if the lookup returns no data or the user declines the fill.
            if (!await GstinLookupHelper.ConfirmFillAsync(data)) return;
            NewSupplier.GST = data.gstin;
            // The trade name is preferred as the supplier name, falling back to the legal name
            // when blank; the legal name always goes to ShopName.
            NewSupplier.Supplier = !string.IsNullOrWhiteSpace(data.tradeName) ? data.tradeName : data.legalName;
            NewSupplier.ShopName = data.legalName;
            NewSupplier.ShopAddress = data.addrBno;
            NewSupplier.moredetails.BuildingNo = data.addrBnm;
            NewSupplier.moredetails.Street = data.addrSt;
            NewSupplier.moredetails.Place = data.addrLoc;
            NewSupplier.moredetails.Pincode = data.addrPncd;
            // The country is set to India with its codes and then resolved against CountryList the
            // same way as on load.
            NewSupplier.moredetails.Country = "India";
            NewSupplier.moredetails.CountryISO2 = "IN";
            NewSupplier.moredetails.CountryISO3 = "IND";
            ApplySupplierCountrySelection();
            // A blank state name keeps the current state, while the state code is always
            // overwritten.
            if (!string.IsNullOrWhiteSpace(data.stateName))
                NewSupplier.moredetails.State = data.stateName;
            NewSupplier.moredetails.StateCode = data.stateCode;
        }
    }
}
