using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport;

public partial class SettleExpenseRow : ObservableObject
{
    private readonly Action _changed;

    public RecoverableExpense Expense { get; }

    [ObservableProperty] private bool _isSelected;

    public SettleExpenseRow(RecoverableExpense e, bool hasTrips, Action changed)
    {
        // Setting the field skips the callback while constructing; an owner with trips in the
        // period starts with the expense selected.
        Expense = e; _isSelected = hasTrips; _changed = changed;
    }

    /// <summary>
    /// Trim removes the separator space when either part is empty or null.
    /// </summary>
    public string Text => (Expense.CategoryName + " " + Expense.Notes).Trim();

    partial void OnIsSelectedChanged(bool value) => _changed();
}
