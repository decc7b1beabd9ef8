/*
 * Page code-behind that only loads the page's markup-defined content.
 */
using System.Windows.Controls;

namespace PelbeVan.Pages.Finance
{
    public partial class MultiCurrency : Page
    {
        public MultiCurrency() => InitializeComponent();
    }
}
