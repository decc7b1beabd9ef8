using ZendeRix.VM;

namespace ZendeRix.VM.Common;

/// <summary>Main window behavior for notification cards.</summary>
public interface INotificationHost
{
    /// <summary>
    /// Each call returns a Task; exceptions reach the caller only when it is awaited.
    /// </summary>
    Task OpenAsync(NotificationItemVM item);
    Task DeleteAsync(NotificationItemVM item);
    Task MarkReadAsync(NotificationItemVM item);
}
