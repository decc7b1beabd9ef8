/*
 * Page code-behind that only builds its XAML-defined components.
 */
using System.Windows.Controls;

namespace PelbeVan.Pages.Crm
{
    public partial class vmLeadsPipline : Page
    {
        public vmLeadsPipline()
        {
            InitializeComponent();
        }
    }
}
