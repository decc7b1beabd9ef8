/*
 * Holds the filter inputs of a customer report: a date range, agent, country, state, a customer
 * search text and the active and deactivated flags. Each setter stores the value and raises
 * PropertyChanged only when it differs, so bound controls are not refreshed for repeated
 * assignments. The dates serialize through CustomDateTimeConverter, and Dispose puts every field
 * back to its initial value so the same instance can start a fresh search.
 */
using Newtonsoft.Json;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public class CustomerReportSearch : INotifyPropertyChanged, IDisposable

    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Both range ends start at the moment of construction, including the time of day, not
        /// midnight.
        /// </summary>
        private DateTime _datef = DateTime.Now;
        private DateTime _datet = DateTime.Now;
        private string _agent = "";
        private string _country = "";
        private string _state = "";
        private string _searchcus = "";
        /// <summary>
        /// By default only active customers are selected: Active starts true and DeActive false.
        /// </summary>
        private bool _active = true;
        private bool _deActive = false;

        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime Datef
        {
            get => _datef;
            set
            {
                if (_datef == value) return;
                _datef = value;
                OnPropertyChanged(nameof(Datef));
            }
        }
        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime Datet
        {
            get => _datet;
            set
            {
                if (_datet == value) return;
                _datet = value;
                OnPropertyChanged(nameof(Datet));
            }
        }

        /// <summary>
        /// The DefaultValue attributes give the same values the backing fields start with.
        /// </summary>
        [DefaultValue("")]
        public string Agent
        {
            get => _agent;
            set
            {
                if (_agent == value) return;
                _agent = value;
                OnPropertyChanged("Agent");
            }
        }
        [DefaultValue("")]
        public string Country 
        {
            get => _country;
            set
            {
                if (_country == value) return;
                _country = value;
                OnPropertyChanged("Country");
            }
        }
        [DefaultValue("")]
        public string State
        {
            get => _state;
            set
            {
                if (_state == value) return;
                _state = value;
                OnPropertyChanged("State");
            }
        }
        [DefaultValue("")]
        public string SearchCus
        {
            get => _searchcus;
            set
            {
                if (_searchcus == value) return;
                _searchcus = value;
                OnPropertyChanged("SearchCus");
            }
        }
        [DefaultValue(true)]
        public bool Active
        {
            get => _active;
            set
            {
                if (_active == value) return;
                _active = value;
                OnPropertyChanged("Active");
            }
        }
        [DefaultValue(false)]
        public bool DeActive
        {
            get => _deActive;
            set
            {
                if (_deActive == value) return;
                _deActive = value;
                OnPropertyChanged("DeActive");
            }
        }

        /// <summary>
        /// Resets through the property setters rather than the fields, so a PropertyChanged is
        /// raised for each value that differs and bound filter controls clear as well; the dates
        /// take the current time again, not their construction time.
        /// </summary>
        public void Dispose()
        {
            Datef = DateTime.Now;
            Datet = DateTime.Now;
            Agent = "";
            Country = "";
            State = "";
            SearchCus = "";
            DeActive = false;
            Active = true;
        }
    }
}
