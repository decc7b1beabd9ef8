using System.Windows;
using System.Windows.Controls.Primitives;

namespace PelbeVan.Controls
{
    /// <summary>
    /// Attached behavior: open the control's own ContextMenu on a normal LEFT click (by default a
    /// button only pops its menu on right-click). Set <c>local:ClickMenu.OpenOnClick="True"</c> on a
    /// Button/ToggleButton whose ContextMenu holds the real actions (e.g. a filled-form 3-dots button).
    /// </summary>
    public static class ClickMenu
    {
        public static readonly DependencyProperty OpenOnClickProperty =
            DependencyProperty.RegisterAttached("OpenOnClick", typeof(bool), typeof(ClickMenu),
                new PropertyMetadata(false, OnChanged));

        public static bool GetOpenOnClick(DependencyObject d) => (bool)d.GetValue(OpenOnClickProperty);
        public static void SetOpenOnClick(DependencyObject d, bool value) => d.SetValue(OpenOnClickProperty, value);

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Attaching to anything but a ButtonBase has no effect.
            if (d is not System.Windows.Controls.Primitives.ButtonBase b) return;
            b.Click -= Open;                 // idempotent: never stack handlers
            if ((bool)e.NewValue) b.Click += Open;
        }

        private static void Open(object sender, RoutedEventArgs e)
        {
            // Without a ContextMenu the click is left unhandled.
            if (sender is not FrameworkElement fe || fe.ContextMenu == null) return;
            // Anchor BELOW-RIGHT of the trigger (right edges aligned, dropping under it) — the
            // standard dropdown look for an "Update/menu" button. Default ContextMenu anchors at the
            // cursor, which on a button click sits at the button's top-right. Right-aligned so a
            // right-edge button keeps the menu on-screen.
            fe.ContextMenu.PlacementTarget = fe;
            fe.ContextMenu.Placement = PlacementMode.Custom;
            // Placements are tried in order. The first aligns right edges (trigger 120 wide, menu
            // 200 gives x = -80); the second aligns left edges. Both sit 2 px below the trigger.
            fe.ContextMenu.CustomPopupPlacementCallback = (popup, target, offset) =>
                new[]
                {
                    new CustomPopupPlacement(new Point(target.Width - popup.Width, target.Height + 2),
                        PopupPrimaryAxis.Horizontal),
                    new CustomPopupPlacement(new Point(0, target.Height + 2), PopupPrimaryAxis.Horizontal)
                };
            fe.ContextMenu.DataContext = fe.DataContext;   // menu items bind to the control's per-row model
            fe.ContextMenu.IsOpen = true;
            // Marked handled so ancestors don't also act on this click.
            e.Handled = true;
        }
    }
}
