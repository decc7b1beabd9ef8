/*
 * Code-behind for the year-closing page that only loads its XAML-defined layout and adds no
 * behaviour of its own.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Finance
{
    /// <summary>
    /// Interaction logic for FinanceYearClosing.xaml
    /// </summary>
    public partial class FinanceYearClosing : Page
    {

        public FinanceYearClosing()
        {
            InitializeComponent();
        }
    }
}
