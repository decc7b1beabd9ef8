/*
 * Holds the filters for an item statement search: a date range and a purchase variant. DateFrom
 * starts at the date the helper's GetReportStartDate gives for the first day of the current month,
 * and DateTo starts at today. Both setters raise PropertyChanged only on a real change. Dispose
 * releases nothing; it restores that same date range through the setters and leaves the variant as
 * it is.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BarcodeStandard;
using SkiaSharp;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public class SearchItemSatatement : IDisposable, INotifyPropertyChanged
        {
            private DateTime _dateFrom = ZendeRixHelper.GetReportStartDate(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1));
            private DateTime _dateTo = DateTime.Today;

            private InvetoryModel.PurchaseVariants _itemVariant;

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public DateTime DateFrom
            {
                get => _dateFrom;
                set
                {
                    if (_dateFrom == value) return;
                    _dateFrom = value;
                    OnPropertyChanged();
                }
            }

            public DateTime DateTo
            {
                get => _dateTo;
                set
                {
                    if (_dateTo == value) return;
                    _dateTo = value;
                    OnPropertyChanged();
                }
            }

            public InvetoryModel.PurchaseVariants ItemVariant
            {
                // Lazily creates an empty variant, so bindings never read null; after a null
                // assignment, the next read creates a fresh one.
                get => _itemVariant ??= new InvetoryModel.PurchaseVariants();
                set
                {
                    if (ReferenceEquals(_itemVariant, value)) return;
                    _itemVariant = value;
                    OnPropertyChanged();
                }
            }

            public void Dispose()
            {
                DateFrom = ZendeRixHelper.GetReportStartDate(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1));
                DateTo = DateTime.Today;
            }
        }
    }
}
