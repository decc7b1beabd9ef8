using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelbeVan.ViewModel.Billing
{
    /// <summary>
    /// Shift-level record stored as moredetails JSON of the `daily_closing` row with mode 'shift':
    /// the shift's name, its opening start and end, and the counter closings it covers.
    /// </summary>
    public class shiftmore : INotifyPropertyChanged
    {
        public List<string> counterIDsList = new List<string>();
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        [DefaultValue("")]
        public string shift
        {
            get { return _shift; }
            set { _shift = value; OnPropertyChanged("shift"); }
        }
        private string _shift = "";
        [DefaultValue("")]
        public string start
        {
            get { return _start; }
            set { _start = value; OnPropertyChanged("start"); }
        }
        private string _start = "";
        [DefaultValue("")]
        public string end
        {
            get { return _end; }
            set { _end = value; OnPropertyChanged("end"); }
        }
        private string _end = "";
    }
}
