/*
 * Handles clicks on an item card, flipping the selection of the bound row unless the click landed
 * inside a ToggleButton within that card.
 */
using PelbeVan.ViewModel.PelneNex;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PelbeVan.Pages.More
{
    public partial class PelneNexItemSync : Page
    {
        public PelneNexItemSync()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clic sur la carte entière : sélectionne/désélectionne l'item.
        /// Ignore les clics directement sur le ToggleButton (vérifie l'arbre visuel).
        /// </summary>
        private void PelbevanItemCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var dep = e.OriginalSource as DependencyObject;
            // The walk stops at the card itself, so a ToggleButton outside the card never blocks
            // the toggle.
            while (dep != null && dep != sender)
            {
                if (dep is ToggleButton)
                    return;
                // Elements such as text runs are not Visuals and have no visual parent, so the
                // logical tree is used to keep climbing.
                dep = dep is Visual
                    ? VisualTreeHelper.GetParent(dep)
                    : LogicalTreeHelper.GetParent(dep);
            }

            if (sender is FrameworkElement fe &&
                fe.DataContext is PelneNexPelbevanItemRow row)
            {
                // Each qualifying click flips the flag, so two clicks return the row to its first
                // state.
                row.IsSelected = !row.IsSelected;
            }
        }
    }
}
