namespace ZendeRix.Models
{
    /// <summary>One task line of a multi-task entry (TempTasklist.Data).</summary>
    public class vmMultiTask
    {
        public vmMultiTask ShallowCopy() => (vmMultiTask)MemberwiseClone();
    }
}
