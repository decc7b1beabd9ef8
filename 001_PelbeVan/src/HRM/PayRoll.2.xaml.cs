/*
 * Window that only loads its XAML layout; no data context or behaviour is set up here.
 */
using ZendeRix.Globals;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.HRM
{
    /// <summary>
    /// Interaction logic for PayRoll.xaml
    /// </summary>
    public partial class PayRoll : FluentWindow
    {
        public PayRoll()
        {
            InitializeComponent();
        }
    }
}
