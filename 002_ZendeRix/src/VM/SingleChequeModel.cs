/*
 * Holds one cheque entry's editable fields as observable properties so bound views update when any
 * of them changes. The toolkit's source generator turns each annotated field into a public
 * notifying property, while the nested details object uses a hand-written property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;
using System;

namespace ZendeRix.VM
{
    public partial class SingleChequeModel : ObservableObject
    {
        [ObservableProperty]
        DateTime? _entryDate;

        [ObservableProperty]
        DateTime? _chequeDate;

        [ObservableProperty]
        string _reference = string.Empty;

        [ObservableProperty]
        string _narration = string.Empty;

        [ObservableProperty]
        string _sincAID = string.Empty;

        [ObservableProperty]
        string _bank = string.Empty;

        [ObservableProperty]
        string _beneficiary = string.Empty;

        [ObservableProperty]
        double _amount;

        [ObservableProperty]
        int _days;

        [ObservableProperty]
        string _type = string.Empty;

        [ObservableProperty]
        string _accountFrom = string.Empty;

        [ObservableProperty]
        string _costCentres = string.Empty;

        AccTransMoreDetails _accMoredetails;
        public AccTransMoreDetails AccMoredetails
        {
            // Creates an empty details object on first read, so a getter never returns null, even
            // after null is assigned.
            get => _accMoredetails ?? (_accMoredetails = new());
            set
            {
                // Reassigning the same instance raises no notification.
                if (_accMoredetails == value)
                    return;

                _accMoredetails = value;
                OnPropertyChanged(nameof(AccMoredetails));
            }
        }
    }
}
