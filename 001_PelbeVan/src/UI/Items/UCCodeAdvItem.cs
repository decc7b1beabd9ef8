/*
 * Backs a WPF user control; its constructor only loads the XAML layout through InitializeComponent
 * and adds nothing else.
 */
using Newtonsoft.Json.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCCodeAdvItem.xaml
    /// </summary>
    public partial class UCCodeAdvItem : UserControl
    {
        public UCCodeAdvItem()
        {
            InitializeComponent();
        }
    }
}
