using PelbeVan.cs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.CRM
{
    public partial class UICheckBox : UserControl
    {
        public UICheckBox()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Wired to KeyDown of every templated CheckBox, using the shared PelbeVanHelper1 tab
        /// helper.
        /// </summary>
        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

    }
}
