/*
 * A user control whose code-behind only loads its markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace PelbeVan.Pages.Services
{
    public partial class RentalReturnView : UserControl
    {
        public RentalReturnView() { InitializeComponent(); }
    }
}
