/*
 * WPF page code-behind whose constructor loads the XAML-defined content through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Services
{
    public partial class RentalReturnedList : Page
    {
        public RentalReturnedList() { InitializeComponent(); }
    }
}
