namespace ZendeRix.Models;

public partial class OptionsList
{
    public OptionsList ShallowCopy() => (OptionsList)MemberwiseClone();

    /// <summary>Clears the option for the next entry.</summary>
    public void Dispose()
    {
        id = "";
        Name = "";
        parent = "";
        level = 0;
        val = false;
    }
}
