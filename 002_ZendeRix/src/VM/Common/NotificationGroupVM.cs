using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Common;

/// <summary>
/// The notifications of one type in the panel, with the type's total and unread counts and the
/// heading link to the type's report.
/// </summary>
public partial class NotificationGroupVM : ObservableObject
{
    private readonly NotificationVM _host;

    public NotificationGroupVM(NotificationVM host, NotificationGroup group)
    {
        _host = host;
        Type = group.Type ?? "";
        Category = group.Category ?? "";
        ClickAction = group.ClickAction ?? "";
        ClickMenu = group.ClickMenu;
        ClickArgs = group.ClickArgs;
        _count = group.Count;
        _unread = group.Unread;
        foreach (var item in group.Items ?? new System.Collections.Generic.List<NotificationItem>())
            Items.Add(new NotificationItemVM(host, item));
    }

    public string Type { get; }
    public string Category { get; }
    public string ClickAction { get; }
    public int ClickMenu { get; }
    public string? ClickArgs { get; }

    public ObservableCollection<NotificationItemVM> Items { get; } = new();

    [ObservableProperty] private bool _isExpanded;

    /// <summary>Notifications of this type on the server; may exceed the loaded <see cref="Items"/>.</summary>
    [ObservableProperty] private int _count;

    /// <summary>The group's total, as the bell badge adds it up.</summary>
    public double Num => Count;

    /// <summary>Drops the group's rows when the panel is cleared.</summary>
    public void Dispose() => Items.Clear();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnread))]
    private int _unread;

    public bool HasUnread => Unread > 0;

    /// <summary>One of the group's notifications was read.</summary>
    public void ItemRead()
    {
        if (Unread > 0) Unread--;
    }

    /// <summary>Drops a deleted notification from the group and its counts.</summary>
    public void Remove(NotificationItemVM item)
    {
        if (!Items.Remove(item)) return;
        if (Count > 0) Count--;
        if (!item.IsRead) ItemRead();
    }

    /// <summary>Marks every loaded notification of the group read.</summary>
    public void SetAllRead()
    {
        foreach (var item in Items.Where(i => !i.IsRead))
            item.IsRead = true;
        Unread = 0;
    }

    public ICommand ToggleCommand => new RelayCommand(_ => IsExpanded = !IsExpanded);
    public ICommand OpenCommand => new RelayCommand(_ => _host.OpenGroup(this));
    public ICommand MarkAllReadCommand => new RelayCommand(_ => _ = _host.MarkAllReadAsync(this));
}
