/*
 * Maps one row of the subcat table to an immutable object, binding each init-only property to a
 * column through the Table and Column attributes.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed
{
    [Table("subcat")]
    public sealed class Subcat
    {
        [Column("id")]
        public int? Id { get; init; }

        /// <summary>
        /// Printer and PrinterId have no initializer, so they are null unless set, unlike Category,
        /// Main and Sub, which start empty.
        /// </summary>
        [Column("printer")]
        public string Printer { get; init; }

        [Column("printer_id")]
        public string PrinterId { get; init; }

        [Column("created_at")]
        public DateTime CreatedAt { get; init; }

        [Column("updated_at")]
        public DateTime UpdatedAt { get; init; }

        [Column("category")]
        public string Category { get; init; } = string.Empty;

        [Column("main")]
        public string Main { get; init; } = string.Empty;

        [Column("sub")]
        public string Sub { get; init; } = string.Empty;
    }
}
