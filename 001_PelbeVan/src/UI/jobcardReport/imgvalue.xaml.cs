using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.UI.Controls;

namespace PelbeVan.UI.jobcardReport
{
    public partial class imgValue : UserControl
    {
        public imgValue()
        {
            InitializeComponent();
        }

        // A click on a job photo opens the photo viewer.
        private void Photo_Click(object sender, MouseButtonEventArgs e)
        {
            // The clicked element itself is handed over; no photo value is read here.
            PhotoViewer.ShowFrom(sender);
        }
    }
}
