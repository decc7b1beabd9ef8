/*
 * A page whose code-behind only loads its markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace PelbeVan.Pages.Finance
{
    public partial class BusinessStatus : Page
    {
        public BusinessStatus() => InitializeComponent();
    }
}
