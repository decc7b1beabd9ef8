namespace ZendeRix.cs
{
    /// <summary>
    /// Who the notification board is for: the logged-in user, and the menu entries their power
    /// lets them open (a notification tagged with another menu is not shown to them).
    /// </summary>
    public static class NotificationSession
    {
        public static string UserId => PelbevanPref._runtime?.LoginData?.userId ?? "";

        /// <summary>The ids of the menu entries the user may open (empty before the menu is loaded).</summary>
        public static IReadOnlyCollection<int> AllowedMenus
            => PelbevanPref._runtime?.Menu?.Data?.Select(m => m.id).ToList() ?? new List<int>();
    }
}
