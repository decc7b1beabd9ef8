/*
 * Holds the logged-in user's identity and branch in a bindable model, shared through one static
 * instance. Each setter returns early on an equal value and otherwise stores it and raises
 * PropertyChanged with the property's own name, so bound views refresh only on a real change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace ZendeRix.cs;
public class PelbeVanNonRefHelper
{
    public class LoginHelperMd : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));


        private string _userId = "", _userpower = "", _staff_name = "";

        public string userId { get => _userId; set { if (_userId == value) return; _userId = value; OnPropertyChanged(); } }
        public string userpower { get => _userpower; set { if (_userpower == value) return; _userpower = value; OnPropertyChanged(); } }
        public string staff_name { get => _staff_name; set { if (_staff_name == value) return; _staff_name = value; OnPropertyChanged(); } }


        /// <summary>
        /// Before any login data is applied, the branch is 1, not 0.
        /// </summary>
        private int _branchId = 1;
        private string _branchName = "";

        private bool _canSwitchBranch;

        public int branchId { get => _branchId; set { if (_branchId == value) return; _branchId = value; OnPropertyChanged(); } }
        public string branchName { get => _branchName; set { if (_branchName == value) return; _branchName = value; OnPropertyChanged(); } }





        public bool canSwitchBranch { get => _canSwitchBranch; set { if (_canSwitchBranch == value) return; _canSwitchBranch = value; OnPropertyChanged(); } }


    }
    /// <summary>
    /// Created once when the type loads; handlers attached to this object do not follow if the
    /// field is given a new instance.
    /// </summary>
    public static LoginHelperMd _loginData = new LoginHelperMd();
}
