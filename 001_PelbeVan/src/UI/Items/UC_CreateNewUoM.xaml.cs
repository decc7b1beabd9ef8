/*
 * Code-behind for a WPF user control that loads its XAML and passes key presses to the shared
 * NextTab helper.
 */
using PelbeVan.cs;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.Items
{

    /// <summary>
    /// Interaction logic for UC_CreateNewUoM.xaml
    /// </summary>
    public partial class UC_CreateNewUoM : UserControl
    {
        #region Constructor
        public UC_CreateNewUoM()
        {
            InitializeComponent();
        }
        #endregion
        #region Events

        private void Next_Tab(object sender, KeyEventArgs e)
        {
            // The sender is cast with as, so a sender that is not a Control reaches the helper as
            // null.
            PelbeVan.cs.PelbeVanHelper1.NextTab((sender as Control), e);
        }
        #endregion
       
       
    }
}
