namespace ZendeRix.Models
{
    /// <summary>A completed entry of the multi-task list on the task screens (the done counterpart of vmMultiTask).</summary>
    public class vmMultiTaskCompleted
    {
        public vmMultiTaskCompleted ShallowCopy() => (vmMultiTaskCompleted)MemberwiseClone();
    }
}
