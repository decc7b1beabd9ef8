using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.CRM
{
    //Manual and DB Selector
    public partial class UIComboBox : UserControl
    {

        public UIComboBox()
        {
            InitializeComponent();

        }
        /// <summary>
        /// Handles KeyDown for both comboManual and comboDb through the shared PelbeVanHelper1 tab
        /// helper.
        /// </summary>
        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

    }
}
