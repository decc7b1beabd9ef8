    /*
     * Code-behind for the shift master page, which creates a ShiftMasterVM and binds the page to
     * it.
     */
    using System.Windows;
    using System.Windows.Controls;
    using ZendeRix.VM.Hrm;

    namespace PelbeVan.Pages.Hrm;

    /// <summary>
    /// Interaction logic for vmShiftMaster.xaml
    /// </summary>
    public partial class vmShiftMaster : Page
    {
        /// <summary>
        /// Holds the same instance as DataContext, so the page keeps a typed reference to it.
        /// </summary>
        private ShiftMasterVM _vm;
        public vmShiftMaster()
        {
            InitializeComponent();
            _vm = new ShiftMasterVM();
            DataContext = _vm;
        }
    }
