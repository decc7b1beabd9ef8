using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZendeRix.Models;

namespace ZendeRix.VM.Reports
{
    /// <summary>One row of the report window's Database combo: a database to read from, or the
    /// database the app is connected to right now.</summary>
    public sealed class ReportDataSourceOption : INotifyPropertyChanged
    {
        private bool _isSelected;
        private string _detail = "";

        /// <summary>
        /// Pass null to build the current-connection row.
        /// </summary>
        public ReportDataSourceOption(MySqlSettings database) => Database = database;

        /// <summary><c>null</c> is the current connection.</summary>
        public MySqlSettings Database { get; }

        /// <summary>
        /// The current-connection row is the only one without a Database, and it has no connection
        /// string.
        /// </summary>
        public bool IsCurrent => Database == null;

        /// <summary>
        /// A named database whose DataBase is null shows an empty title.
        /// </summary>
        public string Title => IsCurrent ? "Current database" : Database.DataBase ?? "";

        /// <summary>User and host, filled in once each database's connection is known.</summary>
        public string Detail
        {
            get => _detail;
            set
            {
                // Equal values raise no change event, so rebinding the same Detail text does not
                // notify the UI.
                if (_detail == value) return;
                _detail = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Earliest and latest date of this database's own data; null/null for an empty
        /// database. <see cref="SpanLoaded"/> marks a database already looked at.</summary>
        public DateTime? SpanFrom { get; internal set; }
        public DateTime? SpanTo { get; internal set; }
        /// <summary>
        /// SpanLoaded separates a database already looked at and found empty (null/null with true)
        /// from one not yet looked at (null/null with false).
        /// </summary>
        internal bool SpanLoaded { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Notifies only on a real change, so setting the current value again raises
                // nothing.
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Empty for the current connection.</summary>
        public string ConnectionString => Database == null
            ? ""
            : cs.PelbeVanSettingsHelper.makeConnectionString(Database, true);

        /// <summary>
        /// Same database by name (case-insensitive) on the same host and port.
        /// </summary>
        internal bool SameDatabase(MySqlSettings other) =>
            Database != null && other != null &&
            string.Equals(Database.DataBase, other.DataBase, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Database.Host ?? "", other.Host ?? "", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Database.Port ?? "", other.Port ?? "", StringComparison.OrdinalIgnoreCase);

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
