namespace ZendeRix.Constants
{
    /// <summary>The status text an account carries (its name is what is stored).</summary>
    public enum MasterAccountsStatus
    {
        Active,
        Disabled
    }
}
