using System;

namespace ZendeRix.cs
{
    /// <summary>
    /// Which technician a job card report keeps: by staff id, by a part of the name (any case), or
    /// everyone when both are empty.
    /// </summary>
    public sealed class TechnicianFilter
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";

        public static TechnicianFilter All => new();

        public bool Matches(string techId, string techName)
        {
            if (string.IsNullOrWhiteSpace(Id) && string.IsNullOrWhiteSpace(Name)) return true;
            if (!string.IsNullOrWhiteSpace(Id)) return string.Equals(Id.Trim(), techId ?? "", StringComparison.Ordinal);
            return (techName ?? "").Contains(Name.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
