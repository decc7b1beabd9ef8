namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCStaffregistercard.xaml
    /// </summary>
    public partial class UCStaffregistercard : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// This control has no code-behind logic, so all of its content comes from XAML.
        /// </summary>
        public UCStaffregistercard()
        {
            InitializeComponent();
        }
    }
}
