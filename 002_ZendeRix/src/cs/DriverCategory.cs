/*
 * Immutable record pairing a key and name with a litres flag.
 */
namespace ZendeRix.cs;

using System.Text.Json;

/// <summary>
/// Record equality compares all three values, not references.
/// </summary>
public sealed record DriverCategory(
    string Key,
    string Name,
    bool Litres
);
