/*
 * Lets a job card's technician be chosen from the active staff roster. On Loaded the employee list
 * is fetched asynchronously and the picker is rebuilt. Any later DataContext change rebuilds it
 * again from whatever list is already held. Each rebuild detaches the two-way SelectedValue
 * binding to TechnisionName, swaps in a fresh item list, then reattaches the binding so the card's
 * stored name is selected again.
 */
using ZendeRix.Helper;
using ZendeRix.Models;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace PelbeVan.UI.jobcard
{
    public partial class UC_JobIntake : UserControl
    {
        public UC_JobIntake()
        {
            InitializeComponent();

            // The technician picker has to rebind every time the DataContext changes.
            DataContextChanged += (_, _) => RefreshTechnicians();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _ = LoadTechniciansAsync();
        }

        private async Task LoadTechniciansAsync()
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            RefreshTechnicians();
        }

        private void RefreshTechnicians()
        {
            // Detaching first keeps the item swap from pushing a cleared selection back into
            // TechnisionName.
            BindingOperations.ClearBinding(TechnicianCombo, Selector.SelectedValueProperty);

            var current = (DataContext as JobCardMain)?.TechnisionName ?? "";
            // The blank first entry lets the picker show no technician.
            var technicians = new System.Collections.Generic.List<HrmModel.StaffDb> { new HrmModel.StaffDb { FirstName = "" } };
            technicians.AddRange(PelbevanPref._hrmModel.ActiveEmployeeList);

            // A card may already name someone no longer on the roster — keep it
            // visible and storable rather than silently blanking it.
            if (current.Length > 0 && !technicians.Any(staff => staff.FullName == current))
                technicians.Add(new HrmModel.StaffDb { FirstName = current });

            TechnicianCombo.ItemsSource = technicians;
            TechnicianCombo.SetBinding(Selector.SelectedValueProperty, new Binding("TechnisionName") { Mode = BindingMode.TwoWay });
        }
    }
}
