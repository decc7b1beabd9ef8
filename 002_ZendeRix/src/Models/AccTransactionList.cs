/*
 * Holds a lazily created observable collection of AcctransactionModel items that change-notifying
 * views can bind to. Dispose empties that collection rather than releasing the object, so the
 * instance stays usable afterwards.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace ZendeRix.Models
{
    public class AccTransactionList : INotifyPropertyChanged, IDisposable
    {
        // Events
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        // Variables
        private ObservableCollection<AcctransactionModel> _acctransactionss;


        public ObservableCollection<AcctransactionModel> _acctransactions
        {
            get
            {
                // The getter never returns null: a missing or nulled collection is replaced by a
                // new empty one on read, so Clear in Dispose always acts on the instance a binding
                // holds.
                if (_acctransactionss == null)
                {
                    _acctransactionss = new ObservableCollection<AcctransactionModel>();
                }
                return _acctransactionss;
            }
            set
            {
                _acctransactionss = value;
            }
        }

        public void Dispose()
        {
            _acctransactions?.Clear();
        }
    }
}
