/*
 * Filters the shared customer list held in CrmStatic._customerList for a search box. _result1
 * reads AllCustomers sorted by opening date, newest first; _result2 narrows that by the current
 * SearchKey; _result exposes _result2. Every read recomputes the list, so SearchCustomer only
 * reloads the data and raises a change for _result, and bound views then pull the new filtered
 * list.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public class CustomerListSearchVM:INotifyPropertyChanged
    {
        private bool _isLoading;
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading == value) return;
                _isLoading = value;
                OnPropertyChanged("IsLoading");
            }
        }
        private string _SearchKey = "";
        public string SearchKey
        {
            get => _SearchKey;
            set
            {
                if (_SearchKey == value) return;

                _SearchKey = value;
                OnPropertyChanged("SearchKey");
            }
        }
        /// <summary>
        /// Removes spaces only and lowercases, so a key of "Ab C" is matched as "abc".
        /// </summary>
        private string SearchKeyRemoveWhiteSpace
        {
            get => SearchKey.Replace(" ","").ToLower();
        
        }
        public IList<CustomerModel> _result1
        {
            get
            {
                return CrmStatic._customerList.AllCustomers.OrderByDescending(x => x.openingDate).ToList();

            }
        }
        public IList<CustomerModel> _result2
        {
            get
            {
                // A customer matches when any of name, mobile, address, state, GSTIN or place,
                // with spaces removed and lowercased, contains the key; for example key "98 76"
                // matches mobile "98765 43210", since "9876543210" contains "9876".
                if (!string.IsNullOrEmpty(SearchKeyRemoveWhiteSpace))
                {
                    return _result1.Where(x =>
                    (x.Name.Replace(" ","").ToLower().Contains(SearchKeyRemoveWhiteSpace) ||
                    x.MobNo.Replace(" ", "").ToLower().Contains(SearchKeyRemoveWhiteSpace)) 
                    || x.address.Replace(" ", "").ToLower().Contains(SearchKeyRemoveWhiteSpace) || 
                    x.state.Replace(" ", "").ToLower().Contains(SearchKeyRemoveWhiteSpace) ||
                    x.GSTIN.Replace(" ", "").ToLower().Contains(SearchKeyRemoveWhiteSpace)||
                    x.place.Replace(" ", "").ToLower().Contains(SearchKeyRemoveWhiteSpace)).OrderByDescending(x => x.openingDate).ToList();
                }
                else
                {
                    // A blank key, or one made only of spaces, returns the full sorted list.
                    return _result1;
                }
                
            }
        }
        public IEnumerable<CustomerModel> _result
        {
            get
            {
                return _result2;
            }
        }

        /// <summary>
        /// Being async void, callers cannot await it; IsLoading is set before the load and cleared
        /// in finally whether the load finishes or throws.
        /// </summary>
        public async void SearchCustomer()
        {
            IsLoading = true;
            try
            {
                await CrmStatic._customerList.LoadCustomer();
                OnPropertyChanged("_result");
            }
            catch (System.Exception)
            {
            }
            finally
            {
                IsLoading = false;
            }
        }

    }
}
