/*
 * Holds the filters and the result list of a report over invoice records. The filters are a date
 * range, a search key, three document-kind ticks (sales, order, estimate) and a type string. Every
 * property setter raises PropertyChanged so bound controls update. Dispose does not release
 * anything: it puts every filter back to its starting value and empties the results, so the same
 * instance can be used again.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZendeRix.Models;

namespace ZendeRix.VM.Sales
{
    public class CancelItemReportVM : IDisposable, INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter calls this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        DateTime? _FromDate = DateTime.Today;
        DateTime? _ToDate = DateTime.Today;
        String _SearchKey = "";

        /// <summary>
        /// All three document kinds start ticked.
        /// </summary>
        bool _ChkSales = true;
        bool _ChkOrder = true;
        bool _ChkEstimate = true;


        /// <summary>
        /// The field is public, so writing it directly raises no change notification; only the Type
        /// setter does.
        /// </summary>
        public String _type = "";

        /// <summary>
        /// Each setter raises the notification even when the new value equals the old one.
        /// </summary>
        public DateTime? FromDate {
            get => _FromDate;
            set {
                _FromDate = value;
                OnPropertyChanged();
            }
        }

        public DateTime? ToDate {
            get => _ToDate;
            set {
                _ToDate = value;
                OnPropertyChanged();
            }
        }

        public string SearchKey {
            get => _SearchKey;
            set {
                _SearchKey = value;
                OnPropertyChanged();
            }
        }

        public bool ChkSales {
            get => _ChkSales;
            set {
                _ChkSales = value;
                OnPropertyChanged();
            }
        }

        public bool ChkOrder {
            get => _ChkOrder;
            set {
                _ChkOrder = value;
                OnPropertyChanged();
            }
        }

        public bool ChkEstimate {
            get => _ChkEstimate;
            set {
                _ChkEstimate = value;
                OnPropertyChanged();
            }
        }

        public string Type {
            get => _type;
            set {
                _type = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Assigning a new collection notifies on SearchReport itself. Clearing the existing
        /// collection is reported through the collection's own change events instead.
        /// </summary>
        private ObservableCollection<Models.SalesModel.InvoiceMainDatas> _SearchReport = new ObservableCollection<Models.SalesModel.InvoiceMainDatas>();
        public ObservableCollection<Models.SalesModel.InvoiceMainDatas> SearchReport {
            get => _SearchReport;
            set {
                _SearchReport = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Clear keeps the same collection instance, so views bound to SearchReport stay attached
        /// to it.
        /// </summary>
        public void Dispose() {
            FromDate = DateTime.Today;
            ToDate = DateTime.Today;
            SearchKey = "";

            ChkSales = true;
            ChkOrder = true;
            ChkEstimate = true;

            SearchReport.Clear();

            Type = "";
        }


    }
}
