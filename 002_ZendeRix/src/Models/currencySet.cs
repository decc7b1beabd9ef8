using Newtonsoft.Json;

namespace ZendeRix.Models
{
    public class currencySet
    {
        public double amt {get; set;}
        public bool bill { get; set; } = true;

        /// <summary>The denomination as shown at the counter: 500, 0.50.</summary>
        [JsonIgnore]
        public string DisplayAmount => amt % 1 == 0 ? amt.ToString("0") : amt.ToString("0.00");

        /// <summary>
        /// Only copies amt and bill values, which is a full copy since both are value types.
        /// </summary>
        public currencySet ShallowCopy()
        {
            return (currencySet)MemberwiseClone();
        }
    }
}
