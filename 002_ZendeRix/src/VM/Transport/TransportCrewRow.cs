/*
 * An editable crew line tied to a staff list. Picking a staff id copies that person's name into
 * the row. ToMember turns the row back into a crew member and keeps the id only when it still
 * matches the trimmed name. Otherwise it finds the id by a case-insensitive name match, or leaves
 * it empty.
 */
namespace ZendeRix.VM.Transport;

/// <summary>One editable crew line: staff catalog selection, staff name, role codes.</summary>
public partial class TransportCrewRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private readonly IEnumerable<ZendeRix.cs.TransportDriver> _people;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _staffId = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _name = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _role = "Helper";

    public TransportCrewRow(IEnumerable<ZendeRix.cs.TransportDriver> people) { _people = people; }

    public IEnumerable<ZendeRix.cs.TransportDriver> People => _people;
    public string[] Roles => ZendeRix.cs.TransportCrewMember.Roles;

    /// <summary>
    /// StaffId is set first, so the change hook may fill in the staff name, but m.Name then
    /// overwrites it.
    /// </summary>
    public static TransportCrewRow From(ZendeRix.cs.TransportCrewMember m, IEnumerable<ZendeRix.cs.TransportDriver> people) =>
        new(people)
        {
            StaffId = m.StaffId,
            Name = m.Name,
            Role = m.Role
        };

    public ZendeRix.cs.TransportCrewMember ToMember()
    {
        var name = (Name ?? "").Trim();
        var staff = _people.FirstOrDefault(x => x.Id == StaffId);
        // For example, if StaffId points to Ann but the name was edited to "bob", the id becomes
        // Bob's when a staff member named Bob exists, else "".
        var staffId = staff != null && string.Equals(staff.Name, name, StringComparison.OrdinalIgnoreCase)
            ? staff.Id
            : (_people.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))?.Id ?? "");
        return new ZendeRix.cs.TransportCrewMember
        {
            StaffId = staffId,
            Name = name,
            Role = (Role ?? "").Trim()
        };
    }

    /// <summary>
    /// An id not in the list leaves the name as it is.
    /// </summary>
    partial void OnStaffIdChanged(string value)
    {
        var s = _people.FirstOrDefault(x => x.Id == value);
        if (s != null && Name != s.Name)
            Name = s.Name;
    }
}
