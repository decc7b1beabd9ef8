using ZendeRix.Models;
using System.Windows.Controls;

namespace PelbeVan.UI
{
    /// <summary>
    /// Interaction logic for CurrentTime.xaml
    /// </summary>
    public partial class CurrentTime : UserControl
    {
        public CurrentTime()
        {
            InitializeComponent();
            // Uses the same PelbevanPref._runtime instance as CurrentCurrenyInfo.
            DataContext = PelbevanPref._runtime;
        }
    }
}
