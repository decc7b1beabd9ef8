/*
 * Code-behind that only loads the control's XAML content and sets no data context.
 */
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Windows.Controls;

namespace PelbeVan.UI
{
    public partial class btnJobcardSearch : UserControl
    {
        public btnJobcardSearch()
        {
            InitializeComponent();
        }
    }
}
