/*
 * Code-behind that binds the whole control's markup to the static PelbevanPref._runtime object.
 */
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
            DataContext = ZendeRix.Models.Sealed.PelbevanPref._runtime;
        }
    }


}
