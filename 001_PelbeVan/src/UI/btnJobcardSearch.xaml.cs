/*
 * Jobcard search user control; its code-behind does nothing beyond loading the XAML-defined layout
 * in the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models.SalesModel;
using System.Windows.Controls.Primitives;
using ZendeRix.VM.Sales;

namespace PelbeVan.UI
{
    /// <summary>
    /// Interaction logic for btnJobcardSearch.xaml
    /// </summary>
    public partial class btnJobcardSearch : UserControl
    {
        public btnJobcardSearch()
        {
            InitializeComponent();
        }
    }
}
