/*
 * Code-behind for a sales tax report search card that only loads its XAML layout.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    public partial class UCSalesTaxSearchCard : UserControl
    {
      
        public UCSalesTaxSearchCard()
        {
            InitializeComponent();
           
        }
    }
}
