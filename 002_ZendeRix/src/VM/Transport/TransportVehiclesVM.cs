using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.Constants;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport
{
    /// <summary>
    /// The fleet: the vehicle list and the vehicle form. The list page opens a vehicle on the
    /// "new vehicle" entry page (<see cref="TransportNewVehicleVM"/>), which only edits.
    /// </summary>
    public partial class TransportVehiclesVM : ObservableObject, ITransportLive
    {
        public ObservableCollection<TransportVehicle> Rows { get; } = [];

        /// <summary>The services a vehicle's trips are billed with, for the form's service combo.</summary>
        public ObservableCollection<TransportPick> Services { get; } = [];

        /// <summary>Active suppliers, for the owner combo of a hired vehicle.</summary>
        public ObservableCollection<Models.SupplierModel.Supplier_model> Suppliers { get; } = [];

        [ObservableProperty] private bool _showInactive;
        [ObservableProperty] private string _searchText = "";
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private string _message = "";

        /// <summary>The vehicle in the form: a copy, so the list is untouched until it is saved.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsEditorOpen), nameof(IsNew), nameof(FormTitle))]
        private TransportVehicle? _editing;

        public bool IsEditorOpen => Editing != null;
        public bool IsNew => Editing != null && string.IsNullOrEmpty(Editing.Id);
        public string FormTitle => IsNew ? "New vehicle" : "Vehicle " + (Editing?.VehicleNo ?? "");

        /// <summary>True on the entry page, which opens with one vehicle in the form.</summary>
        public bool IsEntryPage { get; }

        private System.Collections.Generic.List<TransportVehicle> _all = new();

        public TransportVehiclesVM()
        {
            _ = LoadAsync();
            _ = LoadPicksAsync();
        }

        /// <summary>The entry page; <see cref="StartEntryAsync"/> does the loading.</summary>
        protected TransportVehiclesVM(bool newOnly)
        {
            IsEntryPage = newOnly;
        }

        /// <summary>Opens the given vehicle in the form, or a blank one when the id is empty or unknown.</summary>
        protected async Task StartEntryAsync(string? vehicleId)
        {
            await LoadAsync();
            await LoadPicksAsync();
            TransportVehicle? v = string.IsNullOrEmpty(vehicleId) ? null : await PelbeVanTransport.GetVehicleAsync(vehicleId);
            Editing = v?.Copy() ?? new TransportVehicle();
        }

        partial void OnShowInactiveChanged(bool value) => _ = LoadAsync();
        partial void OnSearchTextChanged(string value) => ApplyFilter();

        public async Task LoadAsync()
        {
            IsBusy = true;
            try
            {
                _all = await PelbeVanTransport.ListVehiclesAsync(ShowInactive);
                ApplyFilter();
            }
            catch (Exception ex)
            {
                Message = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>Fills the service and owner choices once, so a reload never clears a combo's pick.</summary>
        private async Task LoadPicksAsync()
        {
            try
            {
                foreach (var s in await PelbeVanTransport.ServicesAsync()) Services.Add(s);
                await Models.SupplierModel._SupplierList.LoadSupplier();
                foreach (var s in Models.SupplierModel._SupplierList.ActiveSupplierList) Suppliers.Add(s);
            }
            catch (Exception ex)
            {
                Message = ex.Message;
            }
        }

        /// <summary>Matches the number, type, owner and driver, ignoring case.</summary>
        private void ApplyFilter()
        {
            var q = (SearchText ?? "").Trim();
            Rows.Clear();
            foreach (var v in _all.Where(v => q.Length == 0
                         || (v.VehicleNo ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                         || (v.VehicleType ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                         || (v.OwnerName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                         || (v.DriverName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)))
                Rows.Add(v);
        }

        [RelayCommand]
        private void NewVehicle()
        {
            if (!IsEntryPage)
            {
                PelbeVanMainHelper2.GetService().Navigate(MenuUri.TransportNewVehicle, new TransportNewVehicleVM());
                return;
            }
            Message = "";
            Editing = new TransportVehicle();
        }

        [RelayCommand]
        private async Task OpenVehicle(TransportVehicle? v)
        {
            if (v == null) return;
            if (!IsEntryPage)
            {
                PelbeVanMainHelper2.GetService().Navigate(MenuUri.TransportNewVehicle, new TransportNewVehicleVM(v.Id));
                return;
            }
            Message = "";
            Editing = (await PelbeVanTransport.GetVehicleAsync(v.Id))?.Copy() ?? v.Copy();
        }

        [RelayCommand]
        private async Task Save()
        {
            if (Editing == null || IsBusy) return;
            IsBusy = true;
            try
            {
                // "" is success. Otherwise the message names what is wrong and the form stays
                // open; a vehicle saved without its fixed asset has its id by then.
                var err = await PelbeVanTransport.SaveVehicleAsync(Editing, new DesktopNumberSource());
                Message = err;
                if (!string.IsNullOrEmpty(Editing.Id))
                {
                    PelbeVanTransportLive.Raise("");
                    await LoadAsync();
                }
                if (err.Length > 0) return;
                MessageBox2.GetService().ShowS("Vehicle " + Editing.VehicleNo + " saved", "Vehicles");
                Editing = IsEntryPage ? new TransportVehicle() : null;
            }
            catch (Exception ex)
            {
                Message = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private void CancelEdit()
        {
            Message = "";
            Editing = null;
        }

        /// <summary>Takes a vehicle off the lists, or brings it back, without touching its trips.</summary>
        [RelayCommand]
        private async Task ToggleStatus(TransportVehicle? v)
        {
            if (v == null || string.IsNullOrEmpty(v.Id)) return;
            var err = await PelbeVanTransport.SetVehicleStatusAsync(v.Id, !v.IsActive);
            Message = err;
            await LoadAsync();
        }

        /// <summary>Another screen or PC changed transport data: reload the list.</summary>
        public async Task LiveRefreshAsync(string? tripNo) => await LoadAsync();
    }
}
