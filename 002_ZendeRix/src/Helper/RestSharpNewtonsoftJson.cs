/*
 * Plugs Newtonsoft.Json into RestSharp. The extension method registers a factory that builds a
 * serializer holding the given settings. That one object then serves as request serializer,
 * response deserializer and content-type filter for JSON bodies.
 */
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serializers;

namespace ZendeRix.Helper
{
    /// <summary>
    /// RestSharp request and response bodies through Newtonsoft.Json (the served RestSharp has no
    /// Newtonsoft serializer package), so the [JsonProperty] names of the models are used on the wire.
    /// </summary>
    public static class RestSharpNewtonsoftJson
    {
        public static SerializerConfig UseNewtonsoftJson(this SerializerConfig config, JsonSerializerSettings? settings = null)
            => config.UseSerializer(() => new NewtonsoftJsonRestSerializer(settings));
    }

    public class NewtonsoftJsonRestSerializer : IRestSerializer, ISerializer, IDeserializer
    {
        private readonly JsonSerializerSettings _settings;

        public NewtonsoftJsonRestSerializer(JsonSerializerSettings? settings = null)
        {
            // Null settings fall back to Newtonsoft's defaults, so the calls below never need a
            // null check.
            _settings = settings ?? new JsonSerializerSettings();
        }

        public ContentType ContentType { get; set; } = ContentType.Json;

        public string? Serialize(object? obj) => obj == null ? null : JsonConvert.SerializeObject(obj, _settings);

        public string? Serialize(Parameter parameter) => Serialize(parameter.Value);

        /// <summary>
        /// An empty or missing body gives default(T) instead of a parse error; any other body goes
        /// through the same settings used for requests.
        /// </summary>
        public T? Deserialize<T>(RestResponse response)
            => string.IsNullOrEmpty(response.Content) ? default : JsonConvert.DeserializeObject<T>(response.Content, _settings);

        public ISerializer Serializer => this;
        public IDeserializer Deserializer => this;
        public string[] AcceptedContentTypes => ContentType.JsonAccept;
        /// <summary>
        /// Accepts any media type ending in "json", in any case, such as "application/json" or
        /// "application/problem+json".
        /// </summary>
        public SupportsContentType SupportsContentType
            => contentType => contentType.Value.EndsWith("json", System.StringComparison.InvariantCultureIgnoreCase);
        public DataFormat DataFormat => DataFormat.Json;
    }
}
