using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Hrm
{
    /// <summary>
    /// The shift master page (001 Pages/Hrm/vmShiftMaster): the work shifts (`shift_master`) with
    /// the one being entered or edited; saving and deleting go through PelbevanHRMHelper2.
    /// </summary>
    public partial class ShiftMasterVM : ObservableObject
    {
        public ObservableCollection<ShiftModel> Shifts { get; private set; } = new();

        /// <summary>The shift in the entry form: a new one (Id 0) or a copy of the one picked for editing.</summary>
        [ObservableProperty] public partial ShiftModel CurrentShift { get; set; } = new();

        public ShiftMasterVM()
        {
            _ = LoadShifts();
        }

        public async Task LoadShifts()
        {
            Shifts = await PelbevanHRMHelper2.LoadShifts();
            OnPropertyChanged(nameof(Shifts));
        }

        /// <summary>Saves the form's shift (insert when new, else update), then lists the shifts again and clears the form.</summary>
        public ICommand SaveBtn => new ZendeRix.Models.RelayCommand(async _ =>
        {
            bool named = !string.IsNullOrWhiteSpace(CurrentShift.Name);
            // SaveShift refuses a shift without a name (with an alert); the form then stays as it is.
            await PelbevanHRMHelper2.SaveShift(CurrentShift);
            if (!named) return;
            CurrentShift = new ShiftModel();
            await LoadShifts();
        });

        /// <summary>Puts a copy of the picked shift in the form, so the list row changes only when saved.</summary>
        public ICommand EditBtn => new ZendeRix.Models.RelayCommand<ShiftModel>(shift =>
        {
            if (shift == null) return;
            CurrentShift = new ShiftModel
            {
                Id = shift.Id,
                Name = shift.Name,
                StartTime = shift.StartTime,
                EndTime = shift.EndTime,
                BreakMinutes = shift.BreakMinutes,
                IsOvernight = shift.IsOvernight,
                WorkDays = shift.WorkDays,
                Status = shift.Status,
            };
        });

        public ICommand DeleteBtn => new ZendeRix.Models.RelayCommand<ShiftModel>(async shift =>
        {
            if (shift == null) return;
            await PelbevanHRMHelper2.DeleteShift(shift);
            await LoadShifts();
        });

        /// <summary>Empties the form for a new shift.</summary>
        public ICommand ClearBtn => new ZendeRix.Models.RelayCommand(_ => CurrentShift = new ShiftModel());
    }
}
