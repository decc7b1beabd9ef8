/*
 * Wraps one notification record for display. The constructor copies the record into read-only
 * properties and turns null texts into empty strings. Only the read flag can change and raise
 * change notices. The open, delete and mark-read commands hand the card itself to the host and
 * start its async work without awaiting the result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Windows.Input;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Common;

/// <summary>One notification card of the notification panel.</summary>
public partial class NotificationItemVM : ObservableObject
{
    private readonly INotificationHost _host;

    public NotificationItemVM(INotificationHost host, NotificationItem item)
    {
        _host = host;
        Id = item.Id;
        Type = item.Type ?? "";
        Category = item.Category ?? "";
        Title = item.Title ?? "";
        Message = item.Message ?? "";
        Value = item.Value;
        ValueKind = item.ValueKind;
        Severity = item.Severity ?? "";
        ClickAction = item.ClickAction ?? "";
        ClickMenu = item.ClickMenu;
        ClickArgs = item.ClickArgs;
        RaisedAt = item.RaisedAt;
        // Sets the backing field directly, so building the card raises no IsRead change notice.
        _isRead = item.IsRead;
    }

    public long Id { get; }
    public string Type { get; }
    public string Category { get; }
    public string Title { get; }
    public string Message { get; }
    public double? Value { get; }
    public string? ValueKind { get; }
    public string Severity { get; }
    public string ClickAction { get; }
    public int ClickMenu { get; }
    public string? ClickArgs { get; }
    public DateTime RaisedAt { get; }

    [ObservableProperty] private bool _isRead;

    /// <summary>Age of the notification as a short text: "now", "5m", "3h", "2d", or the date.</summary>
    public string TimeAgo
    {
        get
        {
            // The age is computed from the local clock on each read, so the text does not refresh
            // by itself; a RaisedAt in the future gives a negative age and shows "now".
            var age = DateTime.Now - RaisedAt;
            if (age.TotalMinutes < 1) return "now";
            if (age.TotalHours < 1) return $"{(int)age.TotalMinutes}m";
            // The casts truncate: an age of 90 minutes has TotalHours 1.5 and shows "1h".
            if (age.TotalDays < 1) return $"{(int)age.TotalHours}h";
            if (age.TotalDays < 7) return $"{(int)age.TotalDays}d";
            return RaisedAt.ToString("dd MMM");
        }
    }

    /// <summary>Opening a card marks it read and opens its target.</summary>
    public ICommand OpenCommand => new RelayCommand(_ => _ = _host.OpenAsync(this));
    public ICommand DeleteCommand => new RelayCommand(_ => _ = _host.DeleteAsync(this));
    public ICommand MarkReadCommand => new RelayCommand(_ => _ = _host.MarkReadAsync(this));
}
