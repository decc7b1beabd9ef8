/*
 * Represents one row of a single item's stock statement: a reference, date, type and name,
 * location details, and stock in, out and balance. RefId, StatementDate, the type and name and the
 * three quantities notify on change. VName, Location, LocFrom, LocTo and Table are plain
 * auto-properties that raise no notice, so a view bound to them will not refresh if they change
 * after display. Balance is stored as given and is not computed from StockIn and StockOut here.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public class StatementSingleItem : INotifyPropertyChanged
        {
            private string _refId = string.Empty;
            /// <summary>
            /// Nullable, so a row can exist without a date.
            /// </summary>
            private DateTime? _statementDate;
            private string _statementType = string.Empty;
            private string _statementName = string.Empty;
            private double _stockIn;
            private double _stockOut;
            private double _balance;

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public string RefId
            {
                get => _refId;
                set { if (_refId == value) return; _refId = value; OnPropertyChanged(); }
            }

            public DateTime? StatementDate
            {
                get => _statementDate;
                set { if (_statementDate == value) return; _statementDate = value; OnPropertyChanged(); }
            }

            public string StatementType
            {
                get => _statementType;
                set { if (_statementType == value) return; _statementType = value; OnPropertyChanged(); }
            }

            public string StatementName
            {
                get => _statementName;
                set { if (_statementName == value) return; _statementName = value; OnPropertyChanged(); }
            }

            public string VName { get; set; } = string.Empty;   // Variant name
            public string Location { get; set; } = string.Empty;
            public string LocFrom { get; set; } = string.Empty;
            public string LocTo { get; set; } = string.Empty;
            public string Table { get; set; } = string.Empty;

            public double StockIn
            {
                get => _stockIn;
                set { if (_stockIn == value) return; _stockIn = value; OnPropertyChanged(); }
            }

            public double StockOut
            {
                get => _stockOut;
                set { if (_stockOut == value) return; _stockOut = value; OnPropertyChanged(); }
            }

            public double Balance
            {
                get => _balance;
                set { if (_balance == value) return; _balance = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// MemberwiseClone copies all fields, including the PropertyChanged delegate, so the
            /// copy shares the original's subscribers until they are replaced.
            /// </summary>
            public ItemsModel.StatementSingleItem ShallowCopy() => (ItemsModel.StatementSingleItem)this.MemberwiseClone();
        }
    }
}
