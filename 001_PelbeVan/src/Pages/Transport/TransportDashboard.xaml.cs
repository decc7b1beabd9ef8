/*
 * Transport dashboard page code-behind; its constructor only loads the XAML-defined content and
 * adds no further logic.
 */
using ZendeRix;
using ZendeRix.VM;
using ZendeRix.VM.Transport;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Controls = System.Windows.Controls;

namespace PelbeVan.Pages.Transport
{
    public partial class TransportDashboard : Page
    {
        public TransportDashboard()
        {
            InitializeComponent();
        }
    }
}
