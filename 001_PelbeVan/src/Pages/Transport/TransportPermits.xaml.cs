/*
 * Permits page code-behind whose sole work is the constructor's InitializeComponent call, which
 * builds the page from its XAML markup.
 */
using PelbeVan.Dialogs;
using ZendeRix.Models;
using ZendeRix.VM.Transport;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Controls = System.Windows.Controls;

namespace PelbeVan.Pages.Transport
{
    public partial class TransportPermits : Page
    {
        public TransportPermits()
        {
            InitializeComponent();
        }
    }
}
