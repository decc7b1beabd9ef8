/*
 * A page whose code-behind only loads its markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace PelbeVan.Pages.Finance
{
    public partial class SchemaCreditNoteReport : Page
    {
        public SchemaCreditNoteReport() => InitializeComponent();
    }
}
