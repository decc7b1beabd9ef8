using System;

namespace ZendeRix.cs
{
    /// <summary>
    /// What the status bar shows while the database schema is being updated. A Lazy scope stays
    /// hidden until real work is marked inside it; a Waiting scope shows at once (another
    /// PelbeVan holds the update lock). Changed may be raised off the UI thread.
    /// </summary>
    public static class DbUpdateProgress
    {
        private static readonly object _gate = new();
        private static int _lazyDepth;
        private static string _lazyText = "";
        private static bool _workMarked;
        private static int _waitDepth;
        private static string _waitText = "";

        public static event Action? Changed;

        public static string Text { get; private set; } = "";
        public static string Reason { get; private set; } = "";
        public static bool IsVisible { get; private set; }

        /// <summary>Opens an update scope that becomes visible only when MarkWork is called in it.</summary>
        public static IDisposable Lazy(string text)
        {
            lock (_gate)
            {
                if (_lazyDepth++ == 0)
                {
                    _lazyText = text ?? "";
                    _workMarked = false;
                }
            }
            return new Scope(() =>
            {
                lock (_gate)
                {
                    if (_lazyDepth > 0 && --_lazyDepth == 0)
                    {
                        _workMarked = false;
                        Reason = "";
                    }
                }
                Refresh();
            });
        }

        /// <summary>Marks real schema work: shows the scope's text (or the given one) and the reason as tooltip.</summary>
        public static void MarkWork(string? text, string? reason = null)
        {
            lock (_gate)
            {
                // Work outside any update scope is not shown: nothing would hide it again.
                if (_lazyDepth == 0) return;
                _workMarked = true;
                if (!string.IsNullOrEmpty(text)) _lazyText = text;
                if (reason != null) Reason = reason;
            }
            Refresh();
        }

        /// <summary>Shows a waiting message at once until the scope is disposed.</summary>
        public static IDisposable Waiting(string text)
        {
            lock (_gate)
            {
                _waitDepth++;
                _waitText = text ?? "";
            }
            Refresh();
            return new Scope(() =>
            {
                lock (_gate)
                {
                    if (_waitDepth > 0) _waitDepth--;
                }
                Refresh();
            });
        }

        /// <summary>Refreshes the text of an open waiting scope.</summary>
        public static void ReportWaiting(string text)
        {
            lock (_gate)
            {
                if (_waitDepth == 0) return;
                _waitText = text ?? "";
            }
            Refresh();
        }

        private static void Refresh()
        {
            lock (_gate)
            {
                if (_waitDepth > 0)
                {
                    Text = _waitText;
                    IsVisible = true;
                }
                else if (_lazyDepth > 0 && _workMarked)
                {
                    Text = _lazyText;
                    IsVisible = true;
                }
                else
                {
                    Text = "";
                    IsVisible = false;
                }
            }
            Changed?.Invoke();
        }

        private sealed class Scope : IDisposable
        {
            private Action? _onDispose;
            public Scope(Action onDispose) { _onDispose = onDispose; }
            public void Dispose()
            {
                var a = _onDispose;
                _onDispose = null;
                a?.Invoke();
            }
        }
    }
}
