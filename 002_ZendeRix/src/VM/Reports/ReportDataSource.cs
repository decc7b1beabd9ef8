#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Reports
{
    /// <summary>
    /// The report-view data-source drop-down: the live database and every archived one
    /// </summary>
    public sealed class ReportDataSource : INotifyPropertyChanged
    {
        public ObservableCollection<ReportDataSourceOption> Options { get; } = new();

        /// <summary>
        /// Pickers are held weakly against their owner, so each owner gets one picker and that
        /// picker is dropped along with it.
        /// </summary>
        private static readonly ConditionalWeakTable<object, ReportDataSource> _owners = new();
        private static readonly ConcurrentDictionary<Type, FieldInfo?> _outerField = new();
        /// <summary>
        /// This is set by the first archive pick and never cleared. Until then ScopeFor skips the
        /// closure walk.
        /// </summary>
        private static volatile bool _anyArchivePicked;
        private static readonly string[] FromNames = { "fromDate", "DateFrom", "Datefrom", "Datefrm", "FromDate", "StartDate" };
        private static readonly string[] ToNames = { "toDate", "DateTo", "Dateto", "ToDate", "EndDate" };
        private readonly WeakReference<object> _owner;
        private System.Collections.Generic.List<(object Target, PropertyInfo Prop, DateTime Value)>? _savedDates;
        private ReportDataSourceOption? _selected;
        private ReportDataSource(object owner) { _owner = new WeakReference<object>(owner); Refresh(); }

        public static ReportDataSource For(object owner)
            => _owners.GetValue(owner, o => new ReportDataSource(o));

        public static ReportDataSource? Find(object owner)
            => owner != null && _owners.TryGetValue(owner, out var m) ? m : null;

        /// <summary>
        /// The picker the report view on screen is bound to - a data-source pick moves that view's range in step
        /// </summary>
        public static ReportDataSource? ActiveOnScreen { get; set; }

        public ReportDataSourceOption? Selected => _selected;

        public bool HasArchives => Options.Count > 1;

        /// <summary>
        /// True when an archived database is the data source, so the button and its tooltip say so
        /// </summary>
        public bool IsArchive => _selected is { IsCurrent: false };

        /// <summary>
        /// The connection the reports read from - empty for the live database, or when nothing is configured
        /// </summary>
        public string ArchiveConnectionString => IsArchive ? _selected!.ConnectionString : "";

        /// <summary>
        /// The title of the data source a new report or change is taken from - today when none is picked
        /// </summary>
        public string ButtonLabel => IsArchive ? (_selected!.Title) : "Current database";

        /// <summary>
        /// Rebuilds the list from the settings: "Today", then every archive in turn
        /// </summary>
        public void Refresh()
        {
            var keep = _selected?.Database;
            Options.Clear();
            // The live database is always the first option, which is why HasArchives needs more
            // than one.
            Options.Add(new ReportDataSourceOption(null)
            {
                Detail = SettingsModel._mySql?.MysqlTemp?.DataBase ?? ""
            });
            foreach (var a in SettingsModel._mySql?.prevDB?.Where(x => x.ArchieveDb) ?? Enumerable.Empty<MySqlSettings>())
            {
                // Archives with a blank database name are not listed.
                if (string.IsNullOrWhiteSpace(a.DataBase))
                    continue;
                Options.Add(new ReportDataSourceOption(a)
                {
                    Detail = string.IsNullOrEmpty(a.Host) ? "Archived database" : "Archived database @ " + a.Host
                });
            }
            // The pick is kept by database name across a rebuild, or falls back to the live
            // database when that archive is gone.
            var selected = keep != null
                ? Options.FirstOrDefault(o => o.SameDatabase(keep)) ?? Options[0]
                : Options[0];
            SetSelected(selected);
            OnPropertyChanged(nameof(HasArchives));
        }

        /// <summary>
        /// Picking pulls the report's range into the financial year of that database's last entry - distinct
        /// archives hold different periods, so a period set for one can sit outside another
        /// </summary>
        public async Task<bool> SelectAsync(ReportDataSourceOption? option)
        {
            // This returns false for null or for the option already picked, and nothing else
            // changes.
            if (option == null || ReferenceEquals(option, _selected))
                return false;
            var wasArchive = IsArchive;
            SetSelected(option);
            if (IsArchive)
                _anyArchivePicked = true;
            if (IsArchive)
                await MoveDatesIntoArchiveAsync(option, firstMove: !wasArchive);
            else
                RestoreDates();
            return true;
        }

        private void SetSelected(ReportDataSourceOption option)
        {
            _selected = option;
            foreach (var o in Options)
                o.IsSelected = ReferenceEquals(o, option);
            OnPropertyChanged(nameof(Selected));
            OnPropertyChanged(nameof(IsArchive));
            OnPropertyChanged(nameof(ButtonLabel));
            OnPropertyChanged(nameof(ArchiveConnectionString));
        }

        /// <summary>
        /// Points every report read made for the rest of this refresh at the picked database
        /// </summary>
        public IDisposable Scope()
        {
            // The live database still pushes an override, so callers always have a scope to
            // dispose.
            return IsArchive ? PelbeVanDb.PushArchiveOverride(_selected!.ConnectionString) : PelbeVanDb.PushConnectionOverride(null);
        }

        /// <summary>
        /// A report's refresh calls its own helpers off stored data, and those call again - so the scope has to
        /// reach every read the whole refresh makes. This finds the owner whose picker was handed the refresh,
        /// by walking up one closure at a time from the action that was queued. Nothing is put on the other
        /// owners, so there is nothing to clear down when no archive has been picked.
        /// </summary>
        public static IDisposable ScopeFor(Delegate? action)
        {
            // Before any archive has been picked, or when there is no action, the refresh gets the
            // same scope as the live database.
            if (!_anyArchivePicked || action == null)
                return PelbeVanDb.PushConnectionOverride(null);
            var closure = action.Target;
            // This follows at most four closures outward, each step taking the captured outer
            // instance or the enclosing locals. The first object that has a picker decides the
            // scope.
            for (var depth = 0; depth < 4 && closure != null; depth++, closure = OuterThis(closure))
                if (_owners.TryGetValue(closure, out var m))
                    return m.Scope();
            return PelbeVanDb.PushConnectionOverride(null);
        }

        private static object? OuterThis(object closure)
        {
            // The result is cached per type, including null for non-closure types, so each type is
            // reflected on only once.
            var field = _outerField.GetOrAdd(closure.GetType(), t =>
                t.IsDefined(typeof(CompilerGeneratedAttribute), false)
                    ? t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                       .FirstOrDefault(f => f.Name == "<>4__this")
                      ?? t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                          .FirstOrDefault(f => f.Name.StartsWith("CS$<>8__locals", StringComparison.Ordinal))
                    : null);
            return field?.GetValue(closure);
        }

        /// <summary>
        /// Fills in the first and last entry dates of every archive that has not been read yet
        /// </summary>
        public async Task LoadSpansAsync()
        {
            foreach (var o in Options.Where(o => !o.IsCurrent && !o.SpanLoaded).ToList())
                await LoadSpanAsync(o);
        }

        private static async Task LoadSpanAsync(ReportDataSourceOption o)
        {
            // This is marked before the query, so an unreachable or empty archive is not queried
            // again on the next LoadSpansAsync.
            o.SpanLoaded = true;
            try
            {
                var span = (await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT DATE_FORMAT(MIN(`date`),'%Y-%m-%d') AS f, DATE_FORMAT(MAX(`date`),'%Y-%m-%d') AS t " +
                    "FROM `acctransaction` WHERE `date` > '1900-01-01'",
                    r => new[] { r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1) }, o.ConnectionString, null))
                    .FirstOrDefault();
                // When there are no rows both values are empty, so parsing fails and the option
                // shows "No accounting entries".
                if (span != null && DateTime.TryParse(span[0], out var f) && DateTime.TryParse(span[1], out var t))
                {
                    o.SpanFrom = f;
                    o.SpanTo = t;
                    o.Detail = $"{f:dd MMM yyyy} – {t:dd MMM yyyy}";
                }
                else
                    o.Detail = "No accounting entries";
            }
            catch (Exception ex)
            {
                o.Detail = "Not reachable";
                MessageBox2.GetService()!.Debug("Archive " + o.Title + ": " + ex.Message, "");
            }
        }

        /// <summary>
        /// Lays the archive's financial year of its last entry over every date field the form has - the report's
        /// own year, however long that is, and the Balance Sheet's As-On - recording what they were first, so a
        /// return to Today puts them back
        /// </summary>
        private async Task MoveDatesIntoArchiveAsync(ReportDataSourceOption option, bool firstMove)
        {
            try
            {
                // Once the owner has been collected, there is no form left to move.
                if (!_owner.TryGetTarget(out var o))
                    return;
                if (!option.SpanLoaded)
                    await LoadSpanAsync(option);
                // An archive with no span leaves the dates untouched, even though the selection
                // has already changed.
                if (option.SpanTo is not { } last)
                    return;
                var pairs = FindDatePairs(o);
                if (pairs.Count == 0)
                    return;
                // Remembered before anything is laid over it, so it is recorded once for the whole visit
                if (firstMove || _savedDates == null)
                    _savedDates = pairs.SelectMany(p => new[] { p.From, p.To })
                        .Where(x => x.Prop != null && x.Prop.CanWrite)
                        .Select(x => (x.Target, x.Prop!, (DateTime)x.Prop!.GetValue(x.Target)!)).ToList();
                // Example: with a year starting 1 April and a last entry on 15 Feb 2019, 01 Apr
                // 2019 falls after that day, so the range is 01 Apr 2018 to 31 Mar 2019.
                var (from, to) = FinancialYearOf(last);
                foreach (var p in pairs)
                {
                    var cur = p.To.Prop != null ? (DateTime)p.To.Prop.GetValue(p.To.Target)! : DateTime.MinValue;
                    var got = p.From.Prop != null ? (DateTime)p.From.Prop.GetValue(p.From.Target)! : DateTime.MinValue;
                    // A place already asking for the archive's own last year is left as it is
                    if (cur != DateTime.MinValue && cur <= last.Date.AddDays(1) &&
                        (got == DateTime.MinValue || option.SpanFrom == null || got >= option.SpanFrom.Value.Date.AddYears(-1)))
                        continue;
                    if (p.From.Prop is { CanWrite: true })
                        p.From.Prop.SetValue(p.From.Target, from);
                    if (p.To.Prop is { CanWrite: true })
                        p.To.Prop.SetValue(p.To.Target, to);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService()!.Debug("ReportDataSource dates: " + ex.Message, "");
            }
        }

        private void RestoreDates()
        {
            // This is cleared before restoring, so a second return to the live data puts nothing
            // back.
            var saved = _savedDates;
            _savedDates = null;
            if (saved == null)
                return;
            foreach (var (target, prop, value) in saved)
                try { prop.SetValue(target, value); } catch { /* read-only leftovers are left alone */ }
        }

        /// <summary>
        /// The financial year the given day falls in, from the business's own start month and day
        /// </summary>
        private static (DateTime From, DateTime To) FinancialYearOf(DateTime day)
        {
            var m = 1;
            var d = 1;
            try
            {
                var govRules = PelbevanPref._govRules;
                if (govRules is { FYStartM: >= 1 and <= 12 })
                    m = govRules.FYStartM;
                if (govRules is { FYStartD: >= 1 })
                    d = Math.Min(govRules.FYStartD, DateTime.DaysInMonth(day.Year, m));
            }
            catch { }
            var from = new DateTime(day.Year, m, d);
            if (from > day.Date)
                from = from.AddYears(-1);
            return (from, from.AddYears(1).AddDays(-1));
        }

        /// <summary>
        /// The date range on the owner itself, or else those on its own child objects
        /// </summary>
        private static System.Collections.Generic.List<DatePair> FindDatePairs(object owner)
        {
            var pairs = new System.Collections.Generic.List<DatePair>();
            // The owner's own range wins, and child objects are only searched when the owner has
            // none.
            if (PairOn(owner) is { } own)
            {
                pairs.Add(own);
                return pairs;
            }
            foreach (var prop in owner.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (prop.GetIndexParameters().Length != 0 || !prop.CanRead)
                    continue;
                var type = prop.PropertyType;
                // Only single, non-collection objects from ZendeRix namespaces are searched, and
                // only one level down.
                if (!type.IsClass || type == typeof(string) || typeof(System.Collections.IEnumerable).IsAssignableFrom(type) ||
                    type.Namespace == null || !type.Namespace.StartsWith("ZendeRix", StringComparison.Ordinal))
                    continue;
                object? child;
                try { child = prop.GetValue(owner); } catch { continue; }
                if (child != null && PairOn(child) is { } pair)
                    pairs.Add(pair);
            }
            return pairs;
        }

        /// <summary>
        /// The From/To date properties of one object - none when it has no settable To date
        /// </summary>
        private static DatePair? PairOn(object target)
        {
            var type = target.GetType();
            // The first name in list order that is a readable DateTime property is taken.
            PropertyInfo? Pick(string[] names)
                => names.Select(n => type.GetProperty(n, BindingFlags.Instance | BindingFlags.Public))
                    .FirstOrDefault(p => p != null && p.PropertyType == typeof(DateTime) && p.CanRead && p.GetIndexParameters().Length == 0);
            var to = Pick(ToNames);
            // A missing From date is allowed, but a pair without a writable To date is skipped.
            if (to == null || !to.CanWrite)
                return null;
            var from = Pick(FromNames);
            return new DatePair(new DateProp(target, from), new DateProp(target, to));
        }

        private readonly record struct DateProp(object Target, PropertyInfo? Prop);

        private readonly record struct DatePair(DateProp From, DateProp To);

        /// <inheritdoc />
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
