/*
 * Defines Newtonsoft.Json shapes for a Shopify shop and location, bound to their snake_case JSON
 * names. It also has a converter that writes whole doubles as integers and other doubles rounded
 * to two places.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
 
 

namespace ZendeRix.Models
{
    public class ShopifyShop
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("email")]
        public string? Email { get; set; }

        [JsonProperty("domain")]
        public string? Domain { get; set; }

        [JsonProperty("myshopify_domain")]
        public string? MyshopifyDomain { get; set; }

        [JsonProperty("currency")]
        public string? Currency { get; set; }

        /// <summary>
        /// The type is nullable, so a missing or null primary_location_id stays null instead of
        /// becoming 0.
        /// </summary>
        [JsonProperty("primary_location_id")]
        public long? PrimaryLocationId { get; set; }
    }
    public class ShopifyLocation
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }
    }

    public class GstDoubleConverter : JsonConverter<double>
    {
        public override void WriteJson(JsonWriter writer, double value, JsonSerializer serializer)
        {
            // A whole value such as 18.0 is written as 18, and 12.347 is written as 12.35; a whole
            // value outside the long range makes Convert.ToInt64 throw.
            if (value == 0 || value % 1 == 0)
                writer.WriteValue(Convert.ToInt64(value));
            else
                writer.WriteValue(Math.Round(value, 2));
        }


        public override double ReadJson(JsonReader reader, Type objectType, double existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            return Convert.ToDouble(reader.Value);
        }
    }


}
