
/*
 * Lists two finance activity kinds: Cheques (0) and Reminders (1).
 */
namespace ZendeRix.VM.Menu
{
    public enum FinanceActivityKind
    {
        Cheques,
        Reminders
    }
}
