/*
 * Wraps one StaffDb with IsSelected and IsVisible flags that a staff picker can bind to; each
 * setter raises a change only when the value differs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;
using static ZendeRix.Models.HrmModel;

namespace ZendeRix.VM.Crm;

public class StaffSelectionProxy(StaffDb staff) : ObservableObject
{
    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    public StaffDb Staff { get; } = staff;

    /// <summary>
    /// Starts visible, so a new proxy is shown until something hides it.
    /// </summary>
    private bool _isVisible = true;

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (_isVisible == value) return;
            _isVisible = value;
            OnPropertyChanged(nameof(IsVisible));
        }
    }
}
