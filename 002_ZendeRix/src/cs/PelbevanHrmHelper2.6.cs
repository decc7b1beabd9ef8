namespace ZendeRix.cs
{
    #region Generic Helpers
    public partial class PelbevanHRMHelper2
    {

    }
    #endregion
}
