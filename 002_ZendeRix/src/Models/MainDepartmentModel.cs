namespace ZendeRix.Models
{
    /// <summary>The main department an item's category belongs to (more_details.MainDepartment, not saved).</summary>
    public class MainDepartmentModel
    {
    }
}
