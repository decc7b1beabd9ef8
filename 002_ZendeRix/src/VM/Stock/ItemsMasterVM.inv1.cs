using System.Collections.Generic;
using Newtonsoft.Json;
using ZendeRix.Models;

namespace ZendeRix.VM.Stock
{
    public partial class ItemsMasterVM
    {
        /// <summary>
        /// The period choices for a duration (warranty/guarantee period): Value is the code the
        /// item stores ("D", "W", "M", "Y"), Content the name shown.
        /// </summary>
        [JsonIgnore]
        public List<StringContentStringValueModel> SubscriptionPeriods { get; } = new()
        {
            new StringContentStringValueModel { Content = "Days", Value = "D" },
            new StringContentStringValueModel { Content = "Weeks", Value = "W" },
            new StringContentStringValueModel { Content = "Months", Value = "M" },
            new StringContentStringValueModel { Content = "Years", Value = "Y" },
        };
    }
}
