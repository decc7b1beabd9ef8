/*
 * Code-behind for a window that only loads its XAML-defined components.
 */
using System.Windows;

namespace PelbeVan.CRM
{
    public partial class AddComplaint : Window
    {
        public AddComplaint()
        {
            InitializeComponent();
        }
    }
}
