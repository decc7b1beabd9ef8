/*
 * Backs a supplier entry form. It holds one supplier model, either blank or a copy of a stored
 * supplier found by id, and watches that model's mobile fields. When the mobile number, its
 * country code or the number part changes, the number is reduced to its local digits and compared
 * with every stored supplier's number reduced the same way. If a supplier with a different id
 * matches, the user is prompted and, on Yes, the form's model is replaced with that supplier. A
 * shared flag suppresses this check while a supplier is being loaded, and commands save the model,
 * log the save and close the window.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Constants;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Supplier_model = ZendeRix.Models.SupplierModel.Supplier_model;

namespace ZendeRix.VM.Purchase
{
    public class NewSupplierVM : ObservableObject
    {
        // Cache country codes as a static field to avoid repeated LINQ operations
        private static List<string> _countryCodesCache;
        
        /// <summary>
        /// Builds the list once, on first use: each code with '+' removed, sorted longest first, so
        /// a longer code is matched before any shorter code that is its prefix. The cache is never
        /// refreshed, so later changes to CountryCodeList are not seen.
        /// </summary>
        private static List<string> GetCountryCodesCache()
        {
            if (_countryCodesCache == null)
            {
                _countryCodesCache = ZendeRix.Constants.CountryCodes.CountryCodeList
                    .Select(cc => cc.Code.Replace("+", ""))
                    .OrderByDescending(cc => cc.Length)
                    .ToList();
            }
            return _countryCodesCache;
        }

        /// <summary>
        /// Tries the org rule's method result, then its property, then an empty string. A blank
        /// result falls back to the fixed code below, and a missing leading '+' is added, so a rule
        /// value of '44' becomes '+44'.
        /// </summary>
        private static string GetDefaultMobileCountryCode()
        {
            var defaultMobileCountryCode = PelbevanPref._orgRules?.GetDefaultMobileCountryCode()
                ?? PelbevanPref._orgRules?.DefaultMobileCountryCode
                ?? "";

            if (string.IsNullOrWhiteSpace(defaultMobileCountryCode))
            {
                defaultMobileCountryCode = "+91";
            }

            return defaultMobileCountryCode.StartsWith("+")
                ? defaultMobileCountryCode
                : "+" + defaultMobileCountryCode;
        }
        /// <summary>
        /// Set while a supplier is being loaded into the form. CheckingSupplierDetails returns at
        /// once while this is true, so loading does not raise the duplicate prompt.
        /// </summary>
        private bool _isLoadSupplier;
        /// <summary>
        /// The model whose PropertyChanged is currently handled, kept so the handler can be
        /// detached when the model is replaced.
        /// </summary>
        private Supplier_model? _subscribedSupplier;
        private Supplier_model? _newSupplier;

        /// <summary>
        /// Set by the view and invoked after a successful save, but only when it is set.
        /// </summary>
        public Action CloseWindow { get; set; }

        public Supplier_model NewSupplier
        {
            // Creates a blank model lazily, so the getter never returns null.
            get => _newSupplier ??= new Supplier_model();
            set
            {
                // Assigning the same instance does nothing. A different instance has the
                // subscription moved to it before the change is announced.
                if (!ReferenceEquals(_newSupplier, value))
                {
                    _newSupplier = value;
                    SubscribeSupplierPropertyChanged(_newSupplier);
                    OnPropertyChanged(nameof(NewSupplier));
                }
            }
        }

        public NewSupplierVM()
        {
            // Reading NewSupplier here creates the blank model, which is subscribed before
            // Initialize can replace it.
            SubscribeSupplierPropertyChanged(NewSupplier);
            Initialize();
        }
        public NewSupplierVM(string SupplierId)
        {
            SubscribeSupplierPropertyChanged(NewSupplier);
            Initialize(SupplierId);
        }
        /// <summary>
        /// Reloads the shared supplier list first. With an id, the form takes the ShallowCopy of
        /// the matching entry, or a blank model when nothing matches, and restores its country
        /// selection with the duplicate check suppressed.
        /// </summary>
        public async Task Initialize(string SupplierId = "")
        {
            await ZendeRix.Models.SupplierModel._SupplierList.LoadSupplier();
            if (!string.IsNullOrEmpty(SupplierId))
            {
                _isLoadSupplier = true;
                var existingSupplier = ZendeRix.Models.SupplierModel._SupplierList.Supplier
                    .FirstOrDefault(supplier => supplier.SupplierId == SupplierId)?.ShallowCopy()
                    ?? new Supplier_model();

                NewSupplier = existingSupplier;
                ApplySupplierCountrySelection();
                _isLoadSupplier = false;
            }
        }
        private void SubscribeSupplierPropertyChanged(Supplier_model supplier)
        {
            // Detaching from the old model means only the current model can trigger the duplicate
            // check.
            if (_subscribedSupplier != null)
            {
                _subscribedSupplier.PropertyChanged -= OnNewSupplierPropertyChanged;
            }

            _subscribedSupplier = supplier;
            _subscribedSupplier.PropertyChanged += OnNewSupplierPropertyChanged;
        }
        private void OnNewSupplierPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only the three mobile-related properties start the check; other edits are ignored.
            if (e.PropertyName is nameof(Supplier_model.SupplierMob)
                or nameof(Supplier_model.MobileCountryCode)
                or nameof(Supplier_model.MobileNumber))
            {
                CheckingSupplierDetails();
            }
        }
        /// <summary>
        /// Selects the stored country in the country list, by ISO2 code when one is stored,
        /// otherwise by name. If no entry matches, a new entry is built from the stored name and
        /// codes, added to the list and selected, so the stored value still shows. Nothing happens
        /// when no country name is stored.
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
                    var newCountry = new CountrySingle
                    {
                        country = NewSupplier.moredetails.Country,
                        ISO2 = NewSupplier.moredetails.CountryISO2,
                        ISO3 = NewSupplier.moredetails.CountryISO3
                    };
                    NewSupplier.moredetails.CountryList.Add(newCountry);
                    NewSupplier.moredetails.SelectedCountry = newCountry;
                }
            }
        }
        
        // Direct string parsing - no regex
        // Handles all formats: country code separated, direct, with/without +
        private string GetMobileNumberOnly(string fullNumber, List<string> countryCodes)
        {
            // Null or empty input gives an empty string, which the caller treats as nothing to
            // search for.
            if (string.IsNullOrEmpty(fullNumber))
                return "";
            
            // Remove spaces, dashes, parentheses
            var numOnly = fullNumber.Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "");
            
            // Quick check: if starts with +, parse country code
            if (numOnly.StartsWith("+"))
            {
                // Match known country codes, longest first
                foreach (var countryCode in countryCodes)
                {
                    // Example, if '44' is in the list: '+44 20-1234' is stripped to '+44201234'
                    // and returns '201234'.
                    if (numOnly.StartsWith("+" + countryCode))
                        return numOnly.Substring(countryCode.Length + 1);
                }
                
                // For unknown country codes, assume 1-4 digit code
                int idx = 1;
                // Skips the '+' and at most four digits after it, so '+99912345' with no listed
                // match returns '2345'.
                while (idx < numOnly.Length && idx <= 4 && char.IsDigit(numOnly[idx]))
                    idx++;
                return numOnly.Substring(idx);
            }

            // Without a '+', a leading default code is removed only when the number is longer than
            // that code. With a default of '+1', '15551234' gives '5551234', while '1' stays '1'.
            // Numbers without the prefix are returned unchanged.
            var defaultCountryCode = GetDefaultMobileCountryCode().Replace("+", "");
            if (!string.IsNullOrWhiteSpace(defaultCountryCode)
                && numOnly.Length > defaultCountryCode.Length
                && numOnly.StartsWith(defaultCountryCode))
            {
                return numOnly.Substring(defaultCountryCode.Length);
            }

            return numOnly;
        }

        /// <summary>
        /// Normalizes the form's number, then looks for a stored supplier whose number normalizes
        /// to the same digits and whose trimmed id differs, ignoring case. This stops a supplier
        /// that is being edited from matching itself. Two null ids also count as equal, so such
        /// entries are skipped.
        /// </summary>
        public async Task CheckingSupplierDetails()
        {
            if (_isLoadSupplier)
                return;

            var mobileNumber = NewSupplier.SupplierMob;
            if (string.IsNullOrEmpty(mobileNumber))
                return;

            var countryCodes = GetCountryCodesCache();
            string searchNumOnly = GetMobileNumberOnly(mobileNumber, countryCodes);
            
            if (string.IsNullOrEmpty(searchNumOnly))
                return;
            
            var existingSupplier = ZendeRix.Models.SupplierModel._SupplierList.Supplier
                .FirstOrDefault(supplier => 
                    !string.IsNullOrEmpty(supplier.SupplierMob) &&
                    GetMobileNumberOnly(supplier.SupplierMob, countryCodes) == searchNumOnly &&
                    !string.Equals(supplier.SupplierId?.Trim(), NewSupplier.SupplierId?.Trim(), StringComparison.OrdinalIgnoreCase));

            if (existingSupplier != null)
            {
                // Only Yes acts; No and Cancel leave the form as it is.
                var result = await MessageBox2.GetService().ShowMD(
                    "Do you want to Update this supplier",
                    $"This number already registered\n",
                    MessageBoxButton.YesNoCancel);

                if (result == MessageBoxResult.Yes)
                {
                   await LoadSupplierDetails(existingSupplier.SupplierId);
                }
                   
            }
        }
        /// <summary>
        /// Reloads the list, then replaces the form's model with the ShallowCopy of the chosen
        /// supplier and restores its country. The flag is set so the replacement does not run the
        /// check again. An id that is no longer in the list leaves the form unchanged.
        /// </summary>
        private async Task LoadSupplierDetails(string supplierId)
        {
            _isLoadSupplier = true;
            await ZendeRix.Models.SupplierModel._SupplierList.LoadSupplier();
            var supplier = ZendeRix.Models.SupplierModel._SupplierList.Supplier
                .FirstOrDefault(s => s.SupplierId == supplierId);

            if (supplier != null)
            {
                NewSupplier = supplier.ShallowCopy();
                ApplySupplierCountrySelection();
                OnPropertyChanged(nameof(NewSupplier));
            }
            _isLoadSupplier = false;
        }
        /// <summary>
        /// Each read of these command properties builds a new command object.
        /// </summary>
        public ICommand NewTagCommand
        {
            get
            {
                return new RelayCommand(_ =>
                {
                    NewSupplier.moredetails.AddTagList();
                });
            }
        }

        public IAsyncCommand SaveSupplierCommand
        {
            get
            {
                return new RelayCommandAsync(async (_) =>
                {
                    // Captured before SaveSupplier runs, so the log records whether the supplier
                    // had an id when saving began.
                    bool SupplierEdit = !string.IsNullOrEmpty(NewSupplier.SupplierId);
                    bool saved = await NewSupplier.SaveSupplier();
                    if (saved)
                    {
                        await PelbeVanItemHelper.InsertUserLogs(NewSupplier.SupplierId, NewSupplier.Opening, "Supplier", "supplier", "Supplier", SupplierEdit);
                        // Provide the new supplier to inventory selection
                        ZendeRix.Models.InvetoryModel._supplierModel = NewSupplier.ShallowCopy();
                        MessageBox2.GetService().ShowS("Supplier save Successfully", "", 2);
                        // Close through delegate if set
                        if (CloseWindow != null)
                        {
                            CloseWindow.Invoke();
                        }
                    }
                });
            }
        }

        public ICommand NewCountryCommand
        {
            get
            {
                return new RelayCommand(_ =>
                {
                    ZendeRix.cs.PelbeVanMainHelper2.GetService().OpenCreateCountryCode();
                });
            }
        }

        public ICommand NewContactDetailsCommand
        {
            get
            {
                return new RelayCommand(_ =>
                {
                    NewSupplier.moredetails.AddContactDetails();
                });
            }
        }

        public ICommand DeleteTagCommand
        {
            // The command parameter is the tag handed to RemoveTag.
            get { return new RelayCommand<string>(tag => NewSupplier.moredetails.RemoveTag(tag)); }
        }
    }
}
