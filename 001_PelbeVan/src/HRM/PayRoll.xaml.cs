using PelbeVan.cs;
using ZendeRix.VM.Hrm;
using System.Windows;

namespace PelbeVan.HRM
{
    /// <summary>
    /// Interaction logic for PayRoll.xaml
    /// </summary>
    public partial class PayRoll : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// No DataContext is assigned, so bindings in this window have no source.
        /// </summary>
        public PayRoll()
        {
            InitializeComponent();
        }
    }
}
