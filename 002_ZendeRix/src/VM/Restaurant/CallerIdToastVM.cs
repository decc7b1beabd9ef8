using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.Helper;

namespace ZendeRix.VM.Restaurant
{
    /// <summary>One incoming-caller / SMS toast. Platform-neutral — the work behind its buttons
    /// is injected by <see cref="CallerIdNotifierVM"/>.
    ///
    /// A call keeps one toast: it rings when the call arrives, then flips to how it went —
    /// answered, missed or ended.</summary>
    public partial class CallerIdToastVM : ObservableObject
    {
        public string Number { get; }
        /// <summary>True for an SMS rather than a call.</summary>
        public bool IsSms { get; }
        /// <summary>The caller's name out of the phone's own contacts, when the forwarded
        /// notification carried one.</summary>
        public string PhoneContactName { get; }
        /// <summary>The device the call was forwarded from.</summary>
        public string Device { get; }
        public DateTime ReceivedAt { get; }

        [ObservableProperty] private string _message = "";
        /// <summary>ringing, answered, missed or ended.</summary>
        [ObservableProperty] private string _callState = "";
        /// <summary>True until the customer lookup has finished.</summary>
        [ObservableProperty] private bool _lookingUp = true;
        /// <summary>Set when the number already matches a PelbeVan customer. Kept in sync with
        /// <see cref="CustomerName"/> by the notifier.</summary>
        [ObservableProperty] private string _customerId = "";
        [ObservableProperty] private string _customerName = "";
        /// <summary>Editable name for a new contact — pre-filled from the phone's own contacts.</summary>
        [ObservableProperty] private string _nameInput = "";
        [ObservableProperty] private bool _busy;
        [ObservableProperty] private string _error = "";
        [ObservableProperty] private string _info = "";

        /// <summary>
        /// Injected by the notifier. Left null, the matching command does nothing and returns a
        /// completed task.
        /// </summary>
        internal Func<CallerIdToastVM, Task>? TakeOrderAction;
        internal Func<CallerIdToastVM, Task>? SaveAction;
        internal Action<CallerIdToastVM>? DismissAction;

        public CallerIdToastVM(CallerIdEvent evt)
        {
            Number           = evt.Number;
            IsSms            = evt.IsSms;
            PhoneContactName = evt.ContactName;
            Device           = evt.Device;
            // Local time of construction, not of the call. The merge window and the sweep both
            // measure age from it, and merged repeat events never move it.
            ReceivedAt       = DateTime.Now;

            // Backing fields are set directly so the change hooks don't fire while the object is
            // still being built.
            _message   = evt.Message;
            _nameInput = evt.ContactName;
            _callState = evt.State;
        }

        /// <summary>
        /// An empty CustomerId is the only "not saved" signal; the lookup or a save fills it in
        /// together with CustomerName.
        /// </summary>
        public bool IsSaved => CustomerId.Length > 0;
        public bool ShowNameInput => !LookingUp && !IsSaved;
        public bool HasMessage => Message.Length > 0;
        public bool HasError => Error.Length > 0;
        public bool HasInfo => Info.Length > 0;
        /// <summary>
        /// Buttons stay disabled until the lookup has finished, so nothing starts before the match
        /// is known.
        /// </summary>
        public bool CanAct => !Busy && !LookingUp;

        /// <summary>The big line of the toast — the saved customer's name, else the phone's contact
        /// name, else the number.</summary>
        public string Title => IsSaved ? CustomerName
            : PhoneContactName.Length > 0 ? PhoneContactName
            : Number;

        /// <summary>The number, shown small, whenever a name is standing in for it.</summary>
        public string NumberLine => Title == Number ? "" : Number;
        /// <summary>
        /// Empty when Title falls back to the number itself, so the number is never shown twice.
        /// </summary>
        public bool HasNumberLine => NumberLine.Length > 0;

        /// <summary>Small status line under the title — what the call is doing right now.</summary>
        public string StateText => IsSms
            ? "Message"
            : CallState switch
            {
                "ringing"  => "Ringing…",
                "answered" => "On call",
                "missed"   => "Missed call",
                "ended"    => "Call ended",
                _          => ""
            };

        /// <summary>"Incoming call · On call · 14:32". Just the type and time for an SMS.</summary>
        public string Header
            => StateText.Length > 0 && StateText != "Message"
                ? $"{Kind} · {StateText} · {ReceivedAt:HH:mm}"
                : $"{Kind} · {ReceivedAt:HH:mm}";

        public string Kind => IsSms ? "SMS" : "Incoming call";

        public string CustomerLine => LookingUp ? "Looking up customer…"
            : IsSaved ? "Saved customer · " + CustomerId
            : "Not saved in PelbeVan";

        public string TakeOrderLabel => IsSaved ? "Take order" : "Save & take order";

        /// <summary>
        /// Every property derived from LookingUp, CustomerId or CustomerName must be listed here,
        /// or its binding stays stale after a lookup or a save.
        /// </summary>
        private void RaiseIdentity()
        {
            OnPropertyChanged(nameof(IsSaved));
            OnPropertyChanged(nameof(ShowNameInput));
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(NumberLine));
            OnPropertyChanged(nameof(HasNumberLine));
            OnPropertyChanged(nameof(CustomerLine));
            OnPropertyChanged(nameof(TakeOrderLabel));
            OnPropertyChanged(nameof(CanAct));
        }

        partial void OnMessageChanged(string value) => OnPropertyChanged(nameof(HasMessage));
        /// <summary>
        /// Header reads StateText, so both are raised. Kind and ReceivedAt never change and need no
        /// notice.
        /// </summary>
        partial void OnCallStateChanged(string value)
        {
            OnPropertyChanged(nameof(StateText));
            OnPropertyChanged(nameof(Header));
        }
        partial void OnLookingUpChanged(bool value) => RaiseIdentity();
        partial void OnCustomerIdChanged(string value) => RaiseIdentity();
        partial void OnCustomerNameChanged(string value) => RaiseIdentity();
        partial void OnBusyChanged(bool value) => OnPropertyChanged(nameof(CanAct));
        partial void OnErrorChanged(string value) => OnPropertyChanged(nameof(HasError));
        partial void OnInfoChanged(string value) => OnPropertyChanged(nameof(HasInfo));

        [RelayCommand]
        private Task TakeOrder() => TakeOrderAction?.Invoke(this) ?? Task.CompletedTask;

        [RelayCommand]
        private Task SaveContact() => SaveAction?.Invoke(this) ?? Task.CompletedTask;

        [RelayCommand]
        private void Dismiss() => DismissAction?.Invoke(this);
    }
}
