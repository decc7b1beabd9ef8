/*
 * Maps one row of the supplier table to an immutable object whose init-only properties are set
 * only in an object initializer. Column attributes bind each property to its column name, which
 * differs in case or wording from several property names. Text fields default to empty strings,
 * and the opening balance and its date stay nullable.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed
{
    [Table("supplier")]
    public sealed class Supplier
    {
        [Column("SupplierId")]
        public string? SupplierId { get; init; }

        /// <summary>
        /// C# forbids a member named like its enclosing type, so the Supplier column is bound to
        /// SupplierName instead.
        /// </summary>
        [Column("Supplier")]
        public string SupplierName { get; init; } = string.Empty;

        [Column("detail")]
        public string Detail { get; init; } = string.Empty;

        [Column("Opening")]
        public double? Opening { get; init; }

        [Column("OpeningDate")]
        public DateTime? OpeningDate { get; init; }

        [Column("created_at")]
        public DateTime CreatedAt { get; init; }

        [Column("updated_at")]
        public DateTime UpdatedAt { get; init; }

        [Column("ShopAddress")]
        public string ShopAddress { get; init; } = string.Empty;

        [Column("ShopName")]
        public string ShopName { get; init; } = string.Empty;

        [Column("SupplierEmail")]
        public string SupplierEmail { get; init; } = string.Empty;

        [Column("SupplierMob")]
        public string SupplierMob { get; init; } = string.Empty;

        [Column("GST")]
        public string GST { get; init; } = string.Empty;

        [Column("status")]
        public string Status { get; init; } = string.Empty;

        /// <summary>
        /// Starts as a new instance, so it is non-null unless an initializer sets it to null.
        /// </summary>
        [Column("moredetails")]
        public SupplierModel.supplier_moredetails Moredetails { get; init; } = new();
    }
}
