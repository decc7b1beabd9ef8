/*
 * Loads the XAML-defined status panel and adds no code-behind logic.
 */
using ZendeRix.cs;
using ZendeRix.Constants;
using System.Windows.Controls;
using PelbeVan.cs;

namespace PelbeVan.UI.Dashbord
{
    public partial class UCWhatsAppStatus : UserControl
    {
        public UCWhatsAppStatus()
        {
            InitializeComponent();
        }
    }
}
