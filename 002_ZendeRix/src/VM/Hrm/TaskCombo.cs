namespace ZendeRix.VM.Hrm
{
    /// <summary>One task choice of the task report filter ("All", or a task from the task list).</summary>
    public class TaskCombo
    {
        public string id { get; set; } = "";
        public string task { get; set; } = "";

        public TaskCombo ShallowCopy() => (TaskCombo)MemberwiseClone();

        public override string ToString() => task;
    }
}
