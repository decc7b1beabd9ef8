/*
 * Row shape for sincareports: a label plus Rawjson and Printfile kept as plain strings. This class
 * neither parses nor checks any JSON held in Rawjson.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
namespace ZendeRix.Models.Sealed;

/// <summary>Model for the <c>sincareports</c> table from PELBEVAN.sql.</summary>
[Table("sincareports")]
public sealed class Sincareports
{
    [Column("id")]
    public int? Id { get; init; }

    [Column("label")]
    public string Label { get; init; }

    [Column("rawjson")]
    public string Rawjson { get; init; }

    [Column("printfile")]
    public string Printfile { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
