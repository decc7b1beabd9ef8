/*
 * Observable row holding two endpoint strings, a planned number and progress text; the toolkit
 * generates change-notifying properties from these fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZendeRix.VM.Transport
{
    public partial class OrderRouteRow : ObservableObject
    {
        /// <summary>
        /// Strings start empty rather than null.
        /// </summary>
        [ObservableProperty] private string _from = "", _to = "";
        [ObservableProperty] private double _planned;
        [ObservableProperty] private string _progress = "";
    }
}
