using System;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// The add-department and add-main-category panels opened from the item master. The category
    /// being edited is the shared one of <c>ItemsModel._itemCategory</c>; the panel's host sets
    /// <see cref="CloseFn"/> to close it.
    /// </summary>
    public partial class DepartmentVM : ObservableObject
    {
        /// <summary>Set by the hosting panel; closes the panel.</summary>
        public Action? CloseFn { get; set; }

        public ICommand CloseBtn => new RelayCommand(_ => CloseFn?.Invoke());
    }
}
