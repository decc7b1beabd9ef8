/*
 * View model for the technician job-card report, built on JobCardReportModel, from which it uses
 * SearchJobCard and SelectedJobCrd. It adds five column-visibility flags. These are loaded from
 * TechnisionReportColumnVisibilityService during construction and saved back whenever one of them
 * actually changes. It also adds a toggle for the column settings panel. Search and reload both
 * hand the whole view model to PelbeVanInvoiceHelper.TechnisionReport, and a double-click opens a
 * preview of the chosen job card.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Services
{
    public class TechnisionReportVM : JobCardReportModel
    {
        private bool _isColumnSettingsOpen;

        /// <summary>
        /// Returns true only when the value differs under the default equality comparer. This lets
        /// the visibility setters skip saving when the assigned value is unchanged.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// All five flags default to true, and LoadColumnVisibility overwrites them from the saved
        /// settings in the constructor.
        /// </summary>
        private bool _isJobNoDateVisible = true;  

        private bool _isInvoiceVisible = true;
        private bool _isCustomerVisible = true;
        private bool _isTechnicianVisible = true;
        private bool _isStatusVisible = true;


        public TechnisionReportVM(string Header)
        {
            // A header of "Technician" becomes "Technician Report".
            SearchJobCard.UserHeader = Header + " Report";

            LoadColumnVisibility();

            // The returned task is not awaited, so the constructor finishes before staff and
            // agents are loaded.
            LoadStaffDetails();
        }

 
        public bool IsJobNoDateVisible
        {
            get => _isJobNoDateVisible;
            set
            {
                if (SetProperty(ref _isJobNoDateVisible, value))
                    SaveColumnVisibility();
            }
        }


        public bool IsInvoiceVisible
        {
            get => _isInvoiceVisible;
            set
            {
                if (SetProperty(ref _isInvoiceVisible, value))
                    SaveColumnVisibility();
            }
        }

        public bool IsCustomerVisible
        {
            get => _isCustomerVisible;
            set
            {
                if (SetProperty(ref _isCustomerVisible, value))
                    SaveColumnVisibility();
            }
        }

        public bool IsTechnicianVisible
        {
            get => _isTechnicianVisible;
            set
            {
                if (SetProperty(ref _isTechnicianVisible, value))
                    SaveColumnVisibility();
            }
        }

        public bool IsStatusVisible
        {
            get => _isStatusVisible;
            set
            {
                if (SetProperty(ref _isStatusVisible, value))
                    SaveColumnVisibility();
            }
        }

        /// <summary>
        /// Not saved; only the five column flags are written to the settings.
        /// </summary>
        public bool IsColumnSettingsOpen
        {
            get => _isColumnSettingsOpen;
            set => SetProperty(ref _isColumnSettingsOpen, value);
        }

        [JsonIgnore]
        public ICommand ToggleColumnSettingsCmd =>
            new RelayCommand(_ => IsColumnSettingsOpen = !IsColumnSettingsOpen);

  

        /// <summary>
        /// Writes the backing fields directly instead of going through the setters, so loading does
        /// not call SaveColumnVisibility once per flag. The notifications that follow then refresh
        /// the bindings.
        /// </summary>
        private void LoadColumnVisibility()
        {
            var settings = TechnisionReportColumnVisibilityService.Load();

            _isJobNoDateVisible = settings.IsJobNoDateVisible;
            _isInvoiceVisible = settings.IsInvoiceVisible;
            _isCustomerVisible = settings.IsCustomerVisible;
            _isTechnicianVisible = settings.IsTechnicianVisible;
            _isStatusVisible = settings.IsStatusVisible;


            // Notify UI
            OnPropertyChanged(nameof(IsJobNoDateVisible));
            OnPropertyChanged(nameof(IsInvoiceVisible));
            OnPropertyChanged(nameof(IsCustomerVisible));
            OnPropertyChanged(nameof(IsTechnicianVisible));
            OnPropertyChanged(nameof(IsStatusVisible));
        }
        /// <summary>
        /// Saves all five flags together from the backing fields, so a change to one flag rewrites
        /// the whole settings object.
        /// </summary>
        private void SaveColumnVisibility()
        {
            TechnisionReportColumnVisibilityService.Save(new TechnisionReportColumnVisibilitySettings
            {
                IsJobNoDateVisible = _isJobNoDateVisible,

                IsInvoiceVisible = _isInvoiceVisible,
                IsCustomerVisible = _isCustomerVisible,
                IsTechnicianVisible = _isTechnicianVisible,
                IsStatusVisible = _isStatusVisible
            });
        }

        private async Task LoadStaffDetails()
        {
           // Staff login details are loaded first, then the agent list.
           await HrmStatic._staffLoginList.LoadStaffLoginDetails();
            await SearchJobCard.LoadAgentList();
        }


        [JsonIgnore]
        public IAsyncCommand SearchBtn
        {
            // SearchBtn and ReloadBtn run the same call, passing this view model with its current
            // filters.
            get { return new RelayCommandAsync(async _ => await PelbeVanInvoiceHelper.TechnisionReport(this)); }
        }

        [JsonIgnore]
        public IAsyncCommand ReloadBtn
        {
            get { return new RelayCommandAsync(async _ => await PelbeVanInvoiceHelper.TechnisionReport(this)); }
        }

        [JsonIgnore]
        public ICommand MouseDoubleBtn
        {
            get { return new RelayCommand<JobCardMain>(MouseDoubleClick); }
        }
        private void MouseDoubleClick(JobCardMain item)
        {
            // The command parameter takes priority, and the current selection is used when no row
            // is passed.
            var data = item ?? SelectedJobCrd;
            if (data == null)
            {
                return;
            }

            // The invoice number is previewed when present, otherwise the job number, with the
            // same mode and table in both cases.
            if (!String.IsNullOrEmpty(data.invNo))
            {
                PelbeVanHelper2.GetService().OpenInvPreview(data.invNo, data.mode, data.table);
            }
            else
            {
                PelbeVanHelper2.GetService().OpenInvPreview(data.jobNo, data.mode, data.table);
            }
        }
    }
}
