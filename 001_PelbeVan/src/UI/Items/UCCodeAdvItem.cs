using Newtonsoft.Json.Linq;
using PelbeVan.Properties;
using ZendeRix.Server;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Abstractions.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCCodeAdvItem.xaml
    /// </summary>
    public partial class UCCodeAdvItem : UserControl
    {
        public UCCodeAdvItem()
        {
            // Builds the content from UCCodeAdvItem.xaml; no state is set up here.
            InitializeComponent();
        }
    }
}
