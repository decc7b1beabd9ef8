/*
 * Code-behind that only loads the weighing-machine export page's XAML.
 */
using System.Windows.Controls;

namespace PelbeVan.Pages.More
{
    public partial class ExporttoWeightMechine : Page
    {
        public ExporttoWeightMechine()
        {
            InitializeComponent();
        }
    }
}
