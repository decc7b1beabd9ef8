/*
 * Code-behind that only loads the job search grid's XAML layout.
 */
using System.Windows.Controls;

namespace PelbeVan.UI.jobcardReport
{

    public partial class UCJobSearGrid : UserControl
    {
        public UCJobSearGrid()
        {
            InitializeComponent();
        }
    }
}
