/*
 * One expense row shaped for a spreadsheet, with upper-case property names as the column names.
 * Every property follows one pattern: the setter compares the new value with the backing field and
 * raises PropertyChanged, named through nameof, only when they differ. Text fields start empty
 * rather than null and the numeric fields start at zero, so a freshly built row has no null cells.
 */
using System.ComponentModel;

namespace ZendeRix.Models
{
    public class ExpenceExcelModel : INotifyPropertyChanged
    {
        /// <summary>
        /// ID is text while EXPENCE_ID is a separate integer; the class keeps the two independently
        /// and neither is derived from the other.
        /// </summary>
        private string  _id = string.Empty;
        private int     _expenceId;
        /// <summary>
        /// The date is held as text, so no parsing or format check happens here; whatever string is
        /// assigned is stored.
        /// </summary>
        private string  _date = string.Empty;
        private string  _payeeName = string.Empty;
        private string  _description = string.Empty;
        private string  _refNo = string.Empty;
        private string  _paymentAccount = string.Empty;
        /// <summary>
        /// AMOUNT and TOTAL are independent fields; nothing in this class computes TOTAL from
        /// AMOUNT.
        /// </summary>
        private double  _amount;
        private double  _total;
        
        public string ID
        {
            get => _id;
            set
            {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged(nameof(ID));
                }
            }
        }
        public int EXPENCE_ID
        {
            get => _expenceId;
            set
            {
                if (_expenceId != value)
                {
                    _expenceId = value;
                    OnPropertyChanged(nameof(EXPENCE_ID));
                }
            }
        }
        public string DATE
        {
            get => _date;
            set
            {
                if(_date != value)
                {
                    _date = value;
                    OnPropertyChanged(nameof(DATE));
                }
            }
        }
        public string PAYEE
        {
            get => _payeeName;
            set
            {
                if (_payeeName != value)
                {
                    _payeeName = value;
                    OnPropertyChanged(nameof(PAYEE));
                }
            }
        }
        public string DESCRIPTION
        {
            get => _description;
            set
            {
                if (_description != value )
                {
                    _description = value;
                    OnPropertyChanged(nameof(DESCRIPTION));
                }
            }
        }
        public string REF_NO
        {
            get => _refNo;
            set
            {
                if (_refNo != value)
                {
                    _refNo = value;
                    OnPropertyChanged(nameof(REF_NO));
                }
            }
        }
        public string PAYMENT
        {
            get => _paymentAccount;
            set
            {
                if (_paymentAccount != value)
                {
                    _paymentAccount = value;
                    OnPropertyChanged(nameof(PAYMENT));
                }
            }
        }
        public double AMOUNT
        {
            get => _amount;
            set
            {
                if (_amount != value)
                {
                    _amount = value;
                    OnPropertyChanged(nameof(AMOUNT));
                }
            }
        }
        public double TOTAL
        {
            get => _total;
            set
            {
                // The double comparison is exact, so a value differing only in the last bit still
                // counts as a change and notifies.
                if(_total != value)
                {
                    _total = value;
                    OnPropertyChanged(nameof(TOTAL));
                }
            }
        }

        #region PropertyChanged
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Takes the property name explicitly, with no CallerMemberName default, so each setter
        /// passes nameof of its own property; being virtual, a subclass can add behaviour to every
        /// notification.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        // Default constructor
        public ExpenceExcelModel()
        {

        }
    }
}
