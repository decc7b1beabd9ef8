    #nullable disable
    namespace PelbeVan.Pages.Hrm;

    /// <summary>
    /// Interaction logic for taskreport.xaml
    /// </summary>
    public partial class TaskReport
    {
        public TaskReport()
        {
            // Set before InitializeComponent so bindings resolve against the view model from the
            // start.
            DataContext = new ZendeRix.VM.Hrm.TaskReportVM();
            InitializeComponent();
        }
    }
