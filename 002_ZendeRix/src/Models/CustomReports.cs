/*
 * Holds containers for custom reports and job card forms: a report definition with a title, SQL
 * parts, a print file and named fields; a map of UI values; and a key/value row with an invoice
 * number, mode and table. Both notifying classes declare PropertyChanged, but none of their
 * setters call OnPropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models;

#nullable disable
public class CustomReports
{
    public class CUiList : IDisposable
    {
        public string Title { get; set; } = "";
        public string Sql { get; set; } = "";
        public string Sqlend { get; set; } = "";
        public string printfile { get; set; } = "";
        /// <summary>
        /// Fields are looked up by a string key. A new list starts with an empty dictionary.
        /// </summary>
        public Dictionary<string, JobCardField> CTextBoxs { get; set; } = new();

        /// <summary>
        /// Dispose does nothing here and leaves the dictionary as it is.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class CUiDatas : IDisposable, INotifyPropertyChanged
    {
        public Dictionary<string, string> UiValues { get; set; } = new();

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            // Clearing empties the map in place, so anything else holding the same dictionary sees
            // it empty.
            UiValues.Clear();
        }
    }

    public class jobcardformGen : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Key { get; set; } = "";
        public string Value { get; set; } = "";
        public string invNo { get; set; } = "";
        public string Mode { get; set; } = "";
        public string Table { get; set; } = "";

        /// <summary>
        /// The copy gets the same five strings, and strings cannot change, so it stays independent.
        /// It also carries over the same PropertyChanged subscribers.
        /// </summary>
        public jobcardformGen ShallowCopy()
        {
            return (jobcardformGen)MemberwiseClone();
        }
    }
}
