/*
 * A selectable filter option for binding to a view: only IsSelect raises change notifications, and
 * it starts as true. Content and Value are plain text fields that default to empty strings and
 * notify nothing when set.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.VM.Sales
{
    public class PaymentMethodFilterModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool _isSelect = true;
        public bool IsSelect
        {
            get
            {
                return _isSelect;
            }
            set
            {
                // Returning early on an unchanged value means bound views hear only real toggles.
                if (_isSelect == value)
                    return;
                _isSelect = value;
                OnPropertyChanged(nameof(IsSelect));
            }
        }
        public string Content { get; set; } = "";

        public string Value { get; set; } = "";
    }
}
