using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public partial class InvetoryModel
    {
        public partial class NewInventoryMdlist: INotifyPropertyChanged,IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
             => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            private ObservableCollection<NewInventoryMd>? _Data;
            public ObservableCollection<NewInventoryMd> Data
            {
                // Never returns null; a missing list is replaced by an empty one on first read.
                // Assigning a new list raises no change notice.
                get { return _Data ??= []; }
                set { _Data = value; }
            }

            
            private NewInventoryMd? _InventoryDtx;
            public NewInventoryMd InventoryDtx
            {
                // Reading creates an empty entry when none is set, so bound screens never see
                // null.
                get { return _InventoryDtx ??= new(); }
                // Compares references, so only a different instance raises a change notice.
                set { if (_InventoryDtx == value) return; _InventoryDtx = value; OnPropertyChanged(); }
            }
            

            private bool _towallet;


            private bool _isEditing;


            private double _CashpaidTxt;
            

            private double _tax;
            
            
            private double _cardamt;
            
            
            private double _balancetxt;

            
            
            private bool _XRefund;
            
            private bool _allItem;

            public DateTime Date
            {
                get { return _Date; }
                set { if (_Date == value) return; _Date = value;OnPropertyChanged(); }
            }

        }
    }
}
