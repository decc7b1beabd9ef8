/*
 * Drives a customer search box. Each change to Name runs an immediate in-memory search over the
 * shared customer list and publishes the matches and a flag that shows or hides the result list.
 * Matches are ranked in three tiers and de-duplicated by idd. DoNotSearch lets a caller assign
 * Name without triggering one search, and the Name setter clears it afterwards.
 */
using ZendeRix.Models;
using static ZendeRix.Models.SupplierModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace PelbeVan.UI.CRM
{
    public class UC_CustomerSearchVM : INotifyPropertyChanged
    {


        private bool _CustomerSearchShow;
        public bool CustomerSearchShow
        {
            get { return _CustomerSearchShow; }
            set
            {
                if (_CustomerSearchShow != value)
                {
                    _CustomerSearchShow = value;
                    OnPropertyChanged(nameof(CustomerSearchShow));
                }
            }
        }

        private string _Name;
        public string Name
        {
            get { return _Name; }
            set
            {
                if (_Name != value)
                {
                    _Name = value;
                    OnPropertyChanged(nameof(Name));
                    // The search runs before DoNotSearch is reset. A caller that sets the flag and
                    // then assigns Name skips exactly that one search, and later edits search
                    // again.
                    JobCustomerLoad(Name);
                    DoNotSearch = false;
                }
            }
        }

        /// <summary>
        /// A plain field, so it raises no change notification and bindings cannot observe it.
        /// </summary>
        public bool DoNotSearch;

        private CustomerModel? _SelectedCustomer;
        public CustomerModel SelectedCustomer
        {
            // Created lazily, so the getter never returns null, even before any selection.
            get { return _SelectedCustomer ??= new(); }
            set
            {
                if (_SelectedCustomer != value)
                {
                    _SelectedCustomer = value;
                    OnPropertyChanged(nameof(SelectedCustomer));
                }
            }
        }

        /// <summary>
        /// The search runs at once when Name or the key changes, so nothing is left running; what
        /// is cancelled is its result list, which closes (a customer was picked or the text
        /// already names the selected one).
        /// </summary>
        public void CancelPendingSearch()
        {
            CustomerSearchShow = false;
        }

        public void JobCustomerLoad(string Customer)
        {
            if (DoNotSearch)
            {
                return;
            }
            // Customer must not be null. Spaces are stripped before matching, so "Ab Cd" searches
            // as "abcd". An input that becomes empty changes nothing, and the previous list and
            // visibility stay.
            Customer = Customer.ToLower().Replace(" ", "");
            if (!string.IsNullOrEmpty(Customer))
            {
                string keyword = Customer.ToLower();
                // Tier 1 holds names whose space-free lowercase form starts with the keyword,
                // ordered by name with leading whitespace ignored.
                var step1 = CrmStatic._customerList.customer
                    .Where(x => x.Name.ToLower().Replace(" ", "").StartsWith(keyword))
                    .OrderBy(x => x.Name.TrimStart()).AsQueryable();

                // Tier 2 matches address, mobile number or vehicle number, with vehicle spaces and
                // hyphens dropped, so "AB-12" matches "ab12". It also matches an exact idd, unless
                // that customer's name starts with the keyword.
                var step2 = CrmStatic._customerList.customer
                    .Where(x =>
                        x.address.ToLower().Contains(keyword) ||
                        x.MobNo.ToLower().Contains(keyword) ||
                        (x.moredetails.cusmores.VehDet.Any(vehicle =>
                            vehicle.VehicleNo.Replace(" ", "").Replace("-", "").ToLower().Contains(
                                keyword.Replace(" ", "").Replace("-", "").ToLower()))) ||
                        (x.idd.ToLower() == keyword && !x.Name.ToLower().StartsWith(keyword)))
                    .OrderBy(x => x.Name).AsQueryable();

                // The keyword already has no spaces, so this value equals it. Tier 3 therefore
                // adds names containing the keyword anywhere, together with the tier 2 conditions.
                string cleanedVehicleSearch = keyword.ToLower().Replace(" ", "");
                var step3 = CrmStatic._customerList.customer
                    .Where(x =>
                        !(!x.Name.ToLower().Replace(" ", "").Contains(cleanedVehicleSearch) &&
                          !x.address.ToLower().Contains(cleanedVehicleSearch) &&
                          !x.MobNo.ToLower().Contains(cleanedVehicleSearch) &&
                          !(x.moredetails.cusmores.VehDet.Any(vehicle =>
                              vehicle.VehicleNo.Replace(" ", "").Replace("-", "").ToLower().Contains(cleanedVehicleSearch.Replace(" ", "").Replace("-", "").ToLower())))) ||
                        (x.idd.ToLower() == cleanedVehicleSearch && !x.Name.ToLower().StartsWith(keyword)) ||
                        !(!x.address.ToLower().Contains(keyword) &&
                          !x.MobNo.ToLower().Contains(keyword) &&
                          !(x.moredetails.cusmores.VehDet.Any(vehicle =>
                              vehicle.VehicleNo.Replace(" ", "").Replace("-", "").ToLower().Contains(keyword.Replace(" ", "").Replace("-", "").ToLower())))) ||
                        (x.idd.ToLower() == keyword && !x.Name.ToLower().StartsWith(keyword)))
                    .OrderBy(x => x.Name).AsQueryable();

                // The tiers are concatenated in rank order. DistinctBy keeps the first occurrence
                // per idd, so each customer appears at its best tier. Example: with "ra", "Ravi"
                // comes from tier 1, and "Sara" only from tier 3, after it.
                var combinedResults = step1.Concat(step2).Concat(step3);

                CustomerSearchList = combinedResults.DistinctBy(c => c.idd).ToList();

                Customer = Customer.ToLower();



                // The result list is shown only when there is at least one match.
                CustomerSearchShow = (CustomerSearchList != null && CustomerSearchList.Count() > 0) ? true : false;
                OnPropertyChanged(nameof(CustomerSearchList));
            }
        }

        private IEnumerable<CustomerModel> _CustomerSearchList;
        public IEnumerable<CustomerModel> CustomerSearchList
        {
            get { return _CustomerSearchList; }
            set
            {
                if (_CustomerSearchList != value)
                {
                    _CustomerSearchList = value;
                    OnPropertyChanged(nameof(CustomerSearchList));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
