using ZendeRix.Models;
using System.Windows.Controls;

namespace PelbeVan.UI
{
    /// <summary>
    /// Interaction logic for CurrentCurrenyInfo.xaml
    /// </summary>
    public partial class CurrentCurrenyInfo : UserControl
    {
        public CurrentCurrenyInfo()
        {
            InitializeComponent();
            // Binds to the shared PelbevanPref._runtime instance, which CurrentTime also uses.
            DataContext = PelbevanPref._runtime;
        }
    }
}
