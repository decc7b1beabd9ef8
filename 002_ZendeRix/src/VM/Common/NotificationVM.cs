using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Common
{
    public partial class NotificationVM : ObservableObject, IDisposable, INotificationHost
    {
        [ObservableProperty]
        private bool _flyoutOpen;

        [ObservableProperty]
        private bool _isLoading;

        /// <summary>Popup filter: true = unread only, false = all.</summary>
        [ObservableProperty]
        private bool _showUnreadOnly;

        public ICommand OpenNotification => new RelayCommand((_) =>
        {
            // open as popup — don't navigate away
            FlyoutOpen = !FlyoutOpen;
        });

        public ICommand ReloadCommand => new RelayCommand((a) =>
        {
            _ = LoadNotifications();
        });

        public ICommand MarkAllReadCommand => new RelayCommand((a) =>
        {
            _ = MarkAllReadAsync();
        });

        /// <summary>Jump to the full activity-log page.</summary>
        public ICommand ViewAllCommand => new RelayCommand((_) =>
        {
            FlyoutOpen = false;
            ViewAllRequested?.Invoke(this, EventArgs.Empty);
        });

        public ICommand ShowAllCommand => new RelayCommand((_) => { ShowUnreadOnly = false; });
        public ICommand ShowUnreadCommand => new RelayCommand((_) => { ShowUnreadOnly = true; });

        /// <summary>MainWindow subscribes to navigate to the log page.</summary>
        public event EventHandler ViewAllRequested;

        // ====================================================================
        // State
        // ====================================================================
        /// <summary>Thread-safe notification data</summary>
        public ObservableCollection<NotificationGroupVM> Data { get; } = new();
        private readonly object _dataLock = new object();
        private int _unread;

        // A newer load supersedes an in-flight one.
        private int _loadGeneration;

        /// <summary>Badge text: blank when nothing unread, >99 capped.</summary>
        public string TotalCount
        {
            get {
                if (_unread <= 0) return string.Empty;
                return _unread > 99
                    ? "99+"
                    : _unread.ToString(CultureInfo.InvariantCulture);
            }
        }

        public int UnreadCount => _unread;
        public bool HasUnread => _unread > 0;

        /// <summary>Thread-safe check for empty state.</summary>
        public bool IsEmpty
        {
            get
            {
                lock (_dataLock) return Data.Count == 0;
            }
        }

        public async Task LoadNotifications()
        {
            if (!PelbevanPref._runtime.IsLoggedIn) { return; }

            int myGen = Interlocked.Increment(ref _loadGeneration);
            IsLoading = true;

            try
            {
                var allowed = NotificationSession.AllowedMenus;

                // Stale-while-revalidate: draw the cached board first so the
                // panel opens instantly; `refresh` finishes the live ledger
                // off-thread and the board is redrawn once it lands.
                var (feed, refresh) = await PelbeVanNotifications.GetFeedAsync(
                    NotificationSession.UserId, "", allowed, ShowUnreadOnly);

                await ApplyAsync(feed, myGen, allowed);

                if (refresh != null && await refresh && myGen == Volatile.Read(ref _loadGeneration))
                {
                    // Board changed — redraw once against the fresh ledger.
                    var fresh = await PelbeVanNotifications.LoadFeedAsync(
                        NotificationSession.UserId, "", allowed, ShowUnreadOnly);

                    await ApplyAsync(fresh, myGen, allowed);
                }
            }
            catch
            {
                // Silently ignore errors – don't crash the notification panel
            }
            finally
            {
                if (myGen == Volatile.Read(ref _loadGeneration))
                {
                    IsLoading = false;
                }
            }
        }

        /// <summary>
        /// Thread-safe update of Data collection. Replaces the groups with the
        /// loaded feed unless a newer load has superseded this one.
        /// </summary>
        private async Task ApplyAsync(NotificationFeed feed, int myGen, IReadOnlyCollection<int> allowed)
        {
            int unread = feed.Unread;

            lock (_dataLock)
            {
                // Ignore if superseded
                if (myGen != Volatile.Read(ref _loadGeneration))
                    return;

                var expanded = Data
                    .Where(g => g.IsExpanded)
                    .Select(g => g.Type)
                    .ToHashSet(StringComparer.Ordinal);

                bool firstLoad = Data.Count == 0;

                Data.Clear();
                foreach (var group in feed.Groups)
                {
                    Data.Add(new NotificationGroupVM(this, group)
                    {
                        IsExpanded = expanded.Contains(group.Type)
                            || (firstLoad && Data.Count == 0),
                    });
                }

                _unread = unread;
            }

            // Raise UI-bound props after lock is released
            RaiseCounts();
            await Task.CompletedTask;
        }

        /// <summary>Raise badge bindings.</summary>
        internal void RaiseCounts()
        {
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(UnreadCount));
            OnPropertyChanged(nameof(HasUnread));
            OnPropertyChanged(nameof(IsEmpty));
        }

        /// <summary>Open the notification's target — activity-style: clicking
        /// a row is how it gets marked read.</summary>
        public async Task OpenAsync(NotificationItemVM item)
        {
            FlyoutOpen = false;

            await MarkReadAsync(item);

            NotificationClick.Open(item.ClickAction, item.ClickMenu, item.ClickArgs);
        }

        /// <summary>Mark one notification read (activity-log style).</summary>
        public async Task MarkReadAsync(NotificationItemVM item)
        {
            if (item.IsRead || item.Id <= 0) { return; }

            item.IsRead = true;
            lock (_dataLock)
            {
                Data.FirstOrDefault(g => g.Items.Contains(item))?.ItemRead();
                if (_unread > 0) { _unread--; }
            }
            RaiseCounts();

            await PelbeVanNotifications.MarkReadAsync(
                NotificationSession.UserId, new[] { item.Id }, "");
        }

        /// <summary>Open a type group's destination (its heading link), closing
        /// the popup — the group twin of <see cref="OpenAsync"/>.</summary>
        internal void OpenGroup(NotificationGroupVM group)
        {
            FlyoutOpen = false;
            NotificationClick.Open(group.ClickAction, group.ClickMenu, group.ClickArgs);
        }

        /// <summary>Delete one notification. Optimistic: the row and badge drop
        /// at once, then the server row is removed; a failed delete comes back
        /// from the next refresh.</summary>
        public async Task DeleteAsync(NotificationItemVM item)
        {
            if (item.Id <= 0) { return; }

            lock (_dataLock)
            {
                var group = Data.FirstOrDefault(g => g.Items.Contains(item));
                if (group != null)
                {
                    group.Remove(item);
                    if (group.Count <= 0) { Data.Remove(group); }
                }
                if (!item.IsRead && _unread > 0) { _unread--; }
            }
            RaiseCounts();

            await PelbeVanNotifications.DeleteAsync(
                NotificationSession.UserId, new[] { item.Id }, "");
        }

        /// <summary>Mark one group's items read, or everything when <paramref name="group"/> is null.</summary>
        internal async Task MarkAllReadAsync(NotificationGroupVM group = null)
        {
            lock (_dataLock)
            {
                foreach (var g in Data)
                {
                    if (group == null || ReferenceEquals(g, group))
                    {
                        _unread -= g.Unread;
                        g.SetAllRead();
                    }
                }
                if (group == null || _unread < 0) { _unread = Math.Max(0, group == null ? 0 : _unread); }
            }
            RaiseCounts();

            await PelbeVanNotifications.MarkAllReadAsync(
                NotificationSession.UserId, group?.Type, "");

            // When filtering unread-only, marked-read rows should vanish.
            if (ShowUnreadOnly) { LoadNotifications(); }
        }

        /// <summary>Called when show-unread-only changes – reload immediately.</summary>
        partial void OnShowUnreadOnlyChanged(bool value)
        {
            LoadNotifications();
        }

        public void Dispose()
        {
            // Invalidate any in-flight load
            Interlocked.Increment(ref _loadGeneration);

            // Clear loaded data
            lock (_dataLock)
            {
                Data.Clear();
            }
        }
    }
}
