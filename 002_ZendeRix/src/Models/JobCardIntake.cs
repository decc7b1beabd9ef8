using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZendeRix.Models;

/// <summary>
/// The intake settings of a job-card type, stored as `moredetails`->'$.Intake' of its
/// pelbevan_pref row. What is stored is kept as it is, so a card re-saved carries it on.
/// </summary>
public partial class JobCardIntake
{
    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
}
