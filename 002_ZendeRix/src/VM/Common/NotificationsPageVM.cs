namespace ZendeRix.VM.Common;

/// <summary>
/// The full notifications page (001 Pages/More/NotificationsPage, the "view all" target of the
/// notification popup): the same board as the popup's, read and unread, with the same open,
/// mark-read and delete actions.
/// </summary>
public partial class NotificationsPageVM : NotificationVM
{
    /// <summary>Loads the board; the page calls it on its first Loaded.</summary>
    public Task InitAsync() => LoadNotifications();
}
