using System.Windows.Controls;
using ZendeRix.Models;

namespace PelbeVan.Inventoryx
{
    /// <summary>
    /// Interaction logic for UCItemVariantTypes.xaml
    /// </summary>
    public partial class UCItemVariantTypes : UserControl
    {
        public UCItemVariantTypes()
        {
            InitializeComponent();

            this.Loaded += UCItemVariantTypes_Loaded;
        }

        /// <summary>
        /// Runs on every Loaded, so re-adding the control to the tree replaces the callback; any
        /// other DataContext type leaves it unassigned.
        /// </summary>
        private void UCItemVariantTypes_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Let the view model move the focus to the first control
            if (this.DataContext is ItemsVariantsPref vm)
            {
                vm.VariantTypeFocus = () =>
                {
                    this.cmbVariantType.Focus();
                };
            }
        }
    }
}
