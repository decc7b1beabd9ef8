/*
 * Code-behind for a report card control whose constructor only loads its XAML layout.
 */
using PelbeVan.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI
{
    public partial class UCFluentReportCard : UserControl
    {
        public UCFluentReportCard()
        {
            InitializeComponent();
        }
    }
}
