/*
 * Groups statement rows that belong together and exposes a one-row summary for display. TopModel
 * builds that summary from ListData on every read. ShowGrdIconMore tells whether the group has
 * more than one row to expand, and ShowListMore holds the expanded state. EntryItemList and
 * EntryItemsLoaded hold the group's bill item lines, which are assigned separately from the rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using static ZendeRix.Models.Sealed.PelbevanPref;

namespace ZendeRix.VM
{
    public class AccStatementListTemp : IDisposable, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private List<AccStatement> _ListData = new List<AccStatement>();
        public List<AccStatement> ListData
        {
            get => _ListData;
            set
            {
                // Compares by reference, so reassigning the same list raises no notification and
                // in-place edits to it are never announced.
                if (_ListData == value)
                {
                    return;
                }
                _ListData = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns a copy of the first row with Debit and Credit summed over all rows and Balance
        /// taken from the last row. For example, debits 100 and 0, credits 0 and 40 and balances
        /// 100 and 60 give 100, 40 and 60. A new copy is built on each read, and an empty list
        /// gives null.
        /// </summary>
        public AccStatement TopModel
        {
            get
            {
                var FR = ListData.FirstOrDefault();
                if (FR == null) return FR;
                FR = FR.ShallowCopy();
                FR.Debit = ListData.Sum(x => x.Debit);
                FR.Credit = ListData.Sum(x => x.Credit);
                FR.Balance = ListData.Last().Balance;
                return FR;
            }
        }

        private bool _ShowListMore = false;
        /// <summary>
        /// Computed on read with no notification of its own, so a view sees a change only when it
        /// reads the property again.
        /// </summary>
        public bool ShowGrdIconMore
        {
            get
            {
                return ListData.Count > 1;
            }
        }
        public bool ShowListMore
        {
            get { return _ShowListMore; }
            set
            {
                if (_ShowListMore == value)
                {
                    return;
                }
                _ShowListMore = value;
                OnPropertyChanged();
            }
        }

        private List<AccStatementEntryItem> _entryItemList = new List<AccStatementEntryItem>();
        /// <summary>The item lines of the group's bill (read for the detailed export).</summary>
        public List<AccStatementEntryItem> EntryItemList
        {
            get => _entryItemList;
            set
            {
                // Null becomes an empty list so HasEntryItems never dereferences null.
                // HasEntryItems is announced as well because its value depends on this list.
                _entryItemList = value ?? new List<AccStatementEntryItem>();
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasEntryItems));
            }
        }

        public bool HasEntryItems => EntryItemList.Count > 0;

        /// <summary>The bill's item lines were looked up (there may be none).</summary>
        public bool EntryItemsLoaded { get; set; }

        public void Dispose()
        {
            // Clears the list object itself, so a list assigned through ListData is emptied for
            // its other holders too.
            ListData.Clear();
            EntryItemList = new List<AccStatementEntryItem>();
            EntryItemsLoaded = false;
            TopModel?.Dispose();
            ShowListMore = false;
        }
    }
}
