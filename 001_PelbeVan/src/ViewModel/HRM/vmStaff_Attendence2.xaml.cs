/*
 * Shows a staff attendance screen bound to the shared PelbevanPref._hrmModel. The constructor
 * stores a shallow copy of the given attendance list as tempStaffAttendence, and every handler
 * works on that stored value. Loading fills the staff list and runs PredictAttendEnable for today
 * on each entry; the filter button and date changes reload attendance through PelbevanHRMHelper2,
 * with isStaffLoading set around the call, and separate buttons save the attendance or sync
 * biometric data.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.Models;
using ZendeRix.cs;

namespace PelbeVan.ViewModel.HRM
{
    /// <summary>
    /// Interaction logic for vmStaff_Attendence2.xaml
    /// </summary>
    public partial class vmStaff_Attendence2 : System.Windows.Controls.UserControl
    {
        public vmStaff_Attendence2(ZendeRix.Models.StaffAttList staffAtt)
        {
            InitializeComponent();
            PelbevanPref._hrmModel.tempStaffAttendence = staffAtt.ShallowCopy();
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            DataContext = PelbevanPref._hrmModel;
            LoadEmployeeList(false);
        }

        public async void LoadEmployeeList(bool reload)
        {
            await PelbevanPref._hrmModel.tempStaffAttendence.LoadStaffList();

            if (PelbevanPref._hrmModel.tempStaffAttendence.staffList != null)
            {
                // All is used only to visit every entry; the lambda always returns true, so no
                // entry stops the loop.
                PelbevanPref._hrmModel.tempStaffAttendence.staffList.All(x => { x.PredictAttendEnable(DateTime.Today); return true; });
            }

            // The Loaded handler passes false, so the first load does not fetch attendance.
            if (reload)
                ReloadData();
        }

        private async void btn_FilterStaff_Click(object sender, RoutedEventArgs e)
        {
            ReloadData();
        }
        public async void ReloadData()
        {
            // isStaffLoading is true only while the helper call is awaited; the biometric sync
            // uses the same bracket.
            PelbevanPref._hrmModel.isStaffLoading = true;
            await PelbevanHRMHelper2.LoadAttendenceEmployee(PelbevanPref._hrmModel.tempStaffAttendence);
            PelbevanPref._hrmModel.isStaffLoading = false;
        }

        private async void btn_SaveAttendence_Click(object sender, RoutedEventArgs e)
        {
            await PelbevanPref._hrmModel.tempStaffAttendence.SaveAttendence();
        }

        private async void btnSyncBiometric_Click(object sender, RoutedEventArgs e)
        {
            PelbevanPref._hrmModel.isStaffLoading = true;
            await PelbevanHRMHelper2.CheckBiometricData(PelbevanPref._hrmModel.tempStaffAttendence);
            PelbevanPref._hrmModel.isStaffLoading = false;
        }

        private void calenderMain_SelectedDatesChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ReloadData();
        }
    }
}
