/*
 * Keeps a collection of notification entries and turns the sum of their Num values into badge
 * text, raising TotalCount when entries are added or cleared.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public class ListNotification:INotifyPropertyChanged, IDisposable
    {
        private ObservableCollection<NofityMainModel> _Data;
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public ObservableCollection<NofityMainModel> Data
        {
            get { return _Data ?? (_Data = new ObservableCollection<NofityMainModel>()); }
            // Replacing the collection does not raise TotalCount.
            set { _Data = value; }
        }
        public void AddData(NofityMainModel _Data)
        {
            Data.Add(_Data);
            // Items added straight to Data bypass this notification, so the badge text would not
            // update.
            OnPropertyChanged(nameof(TotalCount));
        }
        public void ClearData()
        {
            Data.Clear();
            OnPropertyChanged(nameof(TotalCount));
        }
        public string TotalCount
        {
            get
            {
                return CountChange();
            }
        }
        /// <summary>
        /// Returns empty text when there are no entries or the Num values add up to 0, "99+" above
        /// 99, otherwise the sum. For example Num values 40, 50 and 15 give "99+", while 3 and 4
        /// give "7".
        /// </summary>
        public string CountChange()
        {
            if(Data.Count==0)
            {
                return string.Empty;
            }
            double cnt = Data.Sum(x => x.Num);
            if (cnt>99)
            {
                return "99+";
            }
            if(cnt==0)
            {
                return string.Empty;
            }
            return cnt.ToString();
        }

        public void Dispose()
        {
            // Dispose only empties the list and raises TotalCount, so the object stays usable
            // afterwards.
            ClearData();
        }
    }
}
