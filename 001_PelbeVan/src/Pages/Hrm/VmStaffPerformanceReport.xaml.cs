/*
 * Draws a pie chart and a bar chart of leads, tasks and tickets from a StaffPerformanceReportVM.
 * The page creates the VM, binds it as DataContext and rebuilds both charts whenever the VM's
 * PerformanceData collection changes. When StaffId is "All" the VM's aggregate totals are charted;
 * otherwise only the first PerformanceData row is. The pie shows only non-zero categories and
 * falls back to a gray placeholder, while the bar chart always shows all three columns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LiveCharts;
using LiveCharts.Wpf;
using ZendeRix.VM.Hrm;

namespace PelbeVan.Pages.Hrm;
public partial class vmStaffPerformanceReport : Page
{
    /// <summary>
    /// Created once in the constructor; UpdateChart reads both its aggregate totals and its
    /// PerformanceData rows.
    /// </summary>
    private StaffPerformanceReportVM _vm;
    
    public vmStaffPerformanceReport()
    {
        InitializeComponent();
        _vm = new StaffPerformanceReportVM();
        DataContext = _vm;
        
        // Subscribe to data changes to update the chart
        _vm.PerformanceData.CollectionChanged += PerformanceData_CollectionChanged;
    }
    
    /// <summary>
    /// Any add, remove or reset rebuilds both charts in full; the event arguments are not
    /// inspected. Nothing is drawn until the collection first changes.
    /// </summary>
    private void PerformanceData_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        UpdateChart();
    }
    
    private void UpdateChart()
    {
        // Fresh collections are built on each call and assigned at the end, so the charts never
        // show a half-built state.
        var seriesData = new SeriesCollection();
        var columnSeriesData = new SeriesCollection();
        
        // The three brushes are shared by the pie and the bar chart, so each category has the same
        // color in both.
        var blueColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 136, 229));
        var redColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 57, 53));
        var yellowColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(253, 216, 53));
        
        // Get totals from VM
        double totalLeads = 0, totalTasks = 0, totalTickets = 0;
        
        // Example: StaffId "All" with TotalLeads 5, TotalTasks 0 and TotalTickets 3 gives a pie
        // with Leads and Tickets slices and bars of 5, 0 and 3.
        if (_vm.StaffId == "All")
        {
            totalLeads = _vm.TotalLeads;
            totalTasks = _vm.TotalTasks;
            totalTickets = _vm.TotalTickets;
        }
        else if (_vm.PerformanceData.Count > 0)
        {
            // Only the first row is used for a single staff member. If the collection is empty,
            // all totals stay 0 and the pie shows the placeholder.
            var data = _vm.PerformanceData[0];
            totalLeads = data.LeadsCount;
            totalTasks = data.TasksCount;
            totalTickets = data.TicketsCount;
        }
        
        // Add pie series only if there's data to show
        if (totalLeads > 0)
        {
            seriesData.Add(new PieSeries
            {
                Title = "Leads",
                Values = new ChartValues<double> { totalLeads },
                DataLabels = true,
                Fill = blueColor
            });
        }
        
        if (totalTasks > 0)
        {
            seriesData.Add(new PieSeries
            {
                Title = "Tasks",
                Values = new ChartValues<double> { totalTasks },
                DataLabels = true,
                Fill = redColor
            });
        }
        
        if (totalTickets > 0)
        {
            seriesData.Add(new PieSeries
            {
                Title = "Tickets",
                Values = new ChartValues<double> { totalTickets },
                DataLabels = true,
                Fill = yellowColor
            });
        }
        
        // If no data, show empty state
        if (seriesData.Count == 0)
        {
            // A single value of 1 fills the whole circle. Labels are off so that 1 is not read as
            // a count.
            seriesData.Add(new PieSeries
            {
                Title = "No Data",
                Values = new ChartValues<double> { 1 },
                DataLabels = false,
                Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray)
            });
        }
        
        // Add column series for bar chart
        columnSeriesData.Add(new ColumnSeries
        {
            Title = "Leads",
            Values = new ChartValues<double> { totalLeads },
            DataLabels = true,
            Fill = blueColor,
            MaxColumnWidth = 50
        });
        
        // Columns are added whether or not their total is zero, so the bar chart keeps its
        // three-column layout.
        columnSeriesData.Add(new ColumnSeries
        {
            Title = "Tasks",
            Values = new ChartValues<double> { totalTasks },
            DataLabels = true,
            Fill = redColor,
            MaxColumnWidth = 50
        });
        
        columnSeriesData.Add(new ColumnSeries
        {
            Title = "Tickets",
            Values = new ChartValues<double> { totalTickets },
            DataLabels = true,
            Fill = yellowColor,
            MaxColumnWidth = 50
        });
        
        // Update charts
        pieChart.Series = seriesData;
        barChart.Series = columnSeriesData;
        // Each series holds one value at a single x position, so one empty label keeps the axis
        // from showing an index.
        barChartAxisX.Labels = new List<string> { "" };
    }
}
