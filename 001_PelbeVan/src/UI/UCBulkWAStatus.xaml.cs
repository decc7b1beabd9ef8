/*
 * The constructor only loads the control's XAML through InitializeComponent, which must run before
 * named elements exist.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix;
using System.Windows.Threading;
using System.Text.Json;
using ZendeRix.cs;

namespace PelbeVan.UI
{
    /// <summary>
    /// Interaction logic for ucBulkWAStatus.xaml
    /// </summary>
    public partial class UCBulkWAStatus : UserControl
    {
        public UCBulkWAStatus()
        {
            InitializeComponent();
        }
    }
}
