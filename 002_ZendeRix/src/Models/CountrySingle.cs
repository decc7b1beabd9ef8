using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>A country with its ISO codes and its states.</summary>
    public class CountrySingle
    {
        public string country { get; set; } = "";
        public string ISO2 { get; set; } = "";
        public string ISO3 { get; set; } = "";
        public ObservableCollection<StateCodes> list { get; set; } = new();

        /// <summary>The state being entered.</summary>
        [JsonIgnore]
        public StateCodes _tempSingle { get; set; } = new();

        public CountrySingle ShallowCopy()
        {
            var copy = (CountrySingle)MemberwiseClone();
            copy.list = new ObservableCollection<StateCodes>(list);
            return copy;
        }

        /// <summary>Empties the country for the next entry.</summary>
        public void Dispose()
        {
            country = "";
            ISO2 = "";
            ISO3 = "";
            list.Clear();
            _tempSingle = new StateCodes();
        }
    }
}
