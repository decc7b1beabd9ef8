using System.Collections.ObjectModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// Leads read for a grid (the lead profile's timeline, the leads page lists): each row's
    /// moredetails as a LeadsModel, in Data, which the grid binds to.
    /// </summary>
    public class LeadsList
    {
        public ObservableCollection<LeadsModel> Data { get; set; } = new ObservableCollection<LeadsModel>();
    }
}
