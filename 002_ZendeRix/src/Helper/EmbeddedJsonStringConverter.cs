/*
 * Lets Newtonsoft.Json read model classes whose JSON arrives either as a normal object or as a
 * string holding serialized JSON. String tokens are trimmed and parsed as JSON; every other token
 * goes back to the serializer. A per-thread set of types being read makes CanConvert decline those
 * types during that inner call, so the serializer handles them normally instead of calling this
 * converter again.
 */
using Newtonsoft.Json;
using System;
using System.Reflection;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Some drivers may return JSON columns as <see cref="string"/> instances.
    /// Newtonsoft then fails to convert that string to the target model type.
    /// This converter parses a JSON object or array from that string instead.
    /// </summary>
    public sealed class EmbeddedJsonStringConverter : JsonConverter
    {
        public override bool CanWrite => false;

        /// <summary>
        /// Returns false for a type while ReadJson is deserializing it on this thread; without
        /// this, serializer.Deserialize would pick this converter again and recurse without end.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            if (_inProgress != null && _inProgress.Contains(objectType))
            {
                return false;
            }

            return objectType.IsClass
                   && !objectType.IsArray
                   && !objectType.IsAbstract
                   && objectType != typeof(string)
                   && !typeof(System.Collections.IEnumerable).IsAssignableFrom(objectType)
                   && objectType.Namespace != null
                   && objectType.Namespace.StartsWith("ZendeRix.Models", StringComparison.Ordinal)
                   && !typeof(System.Windows.Input.ICommand).IsAssignableFrom(objectType);
        }

        // Thread-static reentrancy guard for deserializer-vs-default decisions.
        [ThreadStatic]
        private static System.Collections.Generic.HashSet<Type>? _inProgress;

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            try
            {
                if (reader.TokenType == JsonToken.Null) return null;
                // A reader that has not started is advanced once; an empty stream or a null first
                // token gives null.
                if (reader.TokenType == JsonToken.None && !reader.Read() || reader.TokenType == JsonToken.Null)
                {
                    return null;
                }

                if (reader.TokenType == JsonToken.String)
                {
                    var raw = reader.Value as string;
                    if (string.IsNullOrWhiteSpace(raw)) return null;

                    var t = raw.Trim();
                    // Only text that looks like an object or array is parsed; a plain string such
                    // as "abc" gives null, not an error.
                    if (!t.StartsWith('{') && !t.StartsWith('['))
                    {
                        return null;
                    }

                    try
                    {
                        // Parses with JsonConvert's default settings rather than the outer
                        // serializer; any parse failure gives null.
                        return JsonConvert.DeserializeObject(t, objectType);
                    }
                    catch
                    {
                        return null;
                    }
                }

                // The type is added before the nested read and removed in finally, so CanConvert
                // refuses it only during that read, even when it throws.
                _inProgress ??= new System.Collections.Generic.HashSet<Type>();
                _inProgress.Add(objectType);
                try
                {
                    return serializer.Deserialize(reader, objectType);
                }
                finally
                {
                    _inProgress.Remove(objectType);
                }
            }
            catch
            {
                // Failures propagate to the caller.
                throw;
            }
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            throw new NotSupportedException("Read-only converter.");
        }
    }
}
