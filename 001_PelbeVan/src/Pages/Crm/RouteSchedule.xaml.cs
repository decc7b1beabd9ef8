using System.Windows.Controls;

namespace PelbeVan.Pages.Crm
{
    /// <summary>The route days with their orders and van loads; everything binds to RouteScheduleVM.</summary>
    public partial class RouteSchedule : Page
    {
        public RouteSchedule()
        {
            InitializeComponent();
        }
    }
}
