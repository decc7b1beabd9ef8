using System;
using System.Collections.Generic;
using MySqlConnector;

namespace ZendeRix.cs
{
    /// <summary>
    /// Values for a parameterised statement, built fluently. Add(value) names them @p0, @p1 ... in
    /// the order added; Add(name, value) uses @name. Disposing drops the values.
    /// </summary>
    public sealed class SqlParams : IDisposable
    {
        private readonly Dictionary<string, object?> _values = new(StringComparer.Ordinal);
        private int _next;

        public IReadOnlyDictionary<string, object?> Values => _values;

        /// <summary>The next positional value, as @p0, @p1 ...</summary>
        public SqlParams Add(object? value)
        {
            _values["@p" + _next++] = value;
            return this;
        }

        /// <summary>A named value; the '@' is added when the name lacks it.</summary>
        public SqlParams Add(string name, object? value)
        {
            _values[name.StartsWith('@') ? name : "@" + name] = value;
            return this;
        }

        /// <summary>Adds every value to the command, a null as DBNull.</summary>
        public void ApplyTo(MySqlCommand command)
        {
            foreach (var kv in _values)
                command.Parameters.AddWithValue(kv.Key, kv.Value ?? DBNull.Value);
        }

        public void Dispose()
        {
            _values.Clear();
            _next = 0;
        }
    }

    /// <summary>
    /// One row of the online item queries over offlineitems joined to variants, every column as text
    /// (NULL reads as ""). Colour and size stay "" for the queries that do not select them; MRP is
    /// read only by the default load.
    /// </summary>
    public sealed class OnlineItemRow
    {
        public string UID { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string SellingPrice { get; set; } = "";
        public string BuyingPrice { get; set; } = "";
        public string MRP { get; set; } = "";
        public string Quantityin { get; set; } = "";
        public string Disc { get; set; } = "";
        public string VAT { get; set; } = "";
        public string code { get; set; } = "";
        public string verify { get; set; } = "";
        public string v { get; set; } = "";
        public string category_id { get; set; } = "";
        public string SubCat { get; set; } = "";
        public string Subsubcat { get; set; } = "";
        public string Colour { get; set; } = "";
        public string size { get; set; } = "";
        public string wooid { get; set; } = "";
        public string variantId { get; set; } = "";
        public string Stock { get; set; } = "";
    }
}
