using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models;

namespace PelbeVan.UI
{
    public partial class CurrentCurrenyInfo : UserControl
    {
        public CurrentCurrenyInfo()
        {
            InitializeComponent();
            // Binds directly to PelbevanPref._runtime as read when the control is constructed.
            DataContext = PelbevanPref._runtime;
        }
    }
}
