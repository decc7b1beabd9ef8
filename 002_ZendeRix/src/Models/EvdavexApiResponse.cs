using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZendeRix.Models
{
    /// <summary>The Evdavex API reply: "success" or "error", a message, the data and any field errors.</summary>
    public class EvdavexApiResponse
    {
        public string Status { get; set; } = "";
        public string Message { get; set; } = "";
        public object Data { get; set; }
        public JToken Errors { get; set; }

        [JsonIgnore]
        public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The Evdavex API reply with typed data.</summary>
    public class EvdavexApiResponse<T>
    {
        public string Status { get; set; } = "";
        public string Message { get; set; } = "";
        public T Data { get; set; }
        public JToken Errors { get; set; }

        [JsonIgnore]
        public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
    }
}
