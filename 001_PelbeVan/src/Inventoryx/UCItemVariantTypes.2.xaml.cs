/*
 * User control that, once loaded, gives an ItemsVariantsPref data context a VariantTypeFocus
 * callback that moves keyboard focus to cmbVariantType.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.Globals;
using ZendeRix.Inventory;
using ZendeRix.Inventoryx;
using ZendeRix.Models;
using ZendeRix.Sessions.Actions;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Inventoryx
{
    public partial class UCItemVariantTypes : UserControl
    {
        public UCItemVariantTypes()
        {
            InitializeComponent();
            this.Loaded += UCItemVariantTypes_Loaded;
        }

        private void UCItemVariantTypes_Loaded(object sender, RoutedEventArgs e)
        {
            // Done on Loaded because an inherited DataContext is typically available only once the
            // control is in the tree; any other context type gets no callback.
            if (this.DataContext is ItemsVariantsPref vm)
            {
                vm.VariantTypeFocus = () => this.cmbVariantType.Focus();
            }
        }
    }
}
