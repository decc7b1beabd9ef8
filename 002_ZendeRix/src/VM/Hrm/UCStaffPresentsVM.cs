/*
 * Exposes device actions to a staff-presence view as commands. Reload, open door, sync time,
 * disconnect and ping each call one static BiometricHelper method. The staff status command calls
 * FindWorkingTime on _tempStaff, which is reached through HrmModel. Each command getter builds a
 * fresh RelayCommand on every read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;
using System.Windows.Input;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.HrmModel;
using ZendeRix.Models.Sealed;

namespace ZendeRix.VM.Hrm
{
    public class UCStaffPresentsVM : HrmModel
    {
        [JsonIgnore]
        public ICommand ReloadBtn
        {
            get
            {
                return new RelayCommand(_ =>
                {
                    // Each command returns as soon as the helper call returns; nothing here
                    // reports success or failure.
                    BiometricHelper.ReloadStaffPresents();

                }, null);
            }
        }
        [JsonIgnore]
        public ICommand OpenDoorBtn
        {
            get
            {
                return new RelayCommand(_ =>
                {
                    BiometricHelper.OpenOfficeDoor();

                }, null);
            }
        }
        [JsonIgnore]
        public ICommand SyncTimeBtn
        {
            get
            {
                return new RelayCommand(_ =>
                {
                    BiometricHelper.SetDeviceTime();

                }, null);
            }
        }


        #region Buttons
        [JsonIgnore]
        public ICommand DisconnectBtn
        {
            get
            {
                return new RelayCommand(_ =>
                {
                    BiometricHelper.DisconnectAllDevices();

                }, null);
            }
        }
        [JsonIgnore]
        public ICommand PingBtn
        {
            get
            {

                return new RelayCommand(_ =>
                {
                    BiometricHelper.TESTDEVICES();

                }, null);
            }
        }
        [JsonIgnore]
        public ICommand StaffstatusBtn
        {
            get
            {
                // The cast selects the Action<object?> overload for the method group.
                return new RelayCommand((Action<object?>)StaffstatusClick, null);
            }
        }
        #endregion
        private void StaffstatusClick(object obj)
        {
            _tempStaff.FindWorkingTime();
        }

        /// <summary>
        /// Read once when the instance is created, and inverted: true when essl_enable is off.
        /// Later settings changes are not picked up.
        /// </summary>
        public Boolean _dialogBlockVis = !SettingsModel._PelbevanSet.essl_enable; 
        public UCStaffPresentsVM()
        {
        }
    }
}
