namespace ZendeRix.Models
{
    /// <summary>
    /// The day/shift/counter opening being entered on the day opening window (its DataContext):
    /// an opening (CounterOpeningModel) with its screen state in UI.
    /// </summary>
    public class CounterOpeningUIModel : CounterOpeningModel
    {
    }
}
