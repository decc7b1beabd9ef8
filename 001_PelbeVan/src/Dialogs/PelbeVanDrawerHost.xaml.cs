/*
 * Shows a UserControl in a modal drawer window pinned to one edge of whichever window is active
 * when it is built. The constructor sets the owner and the edge layout and stores the control; on
 * load the control is stretched to fill the border and inserted, and on close it is detached
 * again. Escape, or any mouse press outside the border, closes the drawer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZendeRix.Constants;
using PelbeVan.cs;

namespace PelbeVan.Dialogs
{
    /// <summary>
    /// Lógica de interacción para PelbeVanDrawerHost.xaml
    /// </summary>
    public partial class PelbeVanDrawerHost : System.Windows.Window
    {
        /// <summary>
        /// Held until the window loads and places it; null after the window closes.
        /// </summary>
        UserControl uc;
        public PelbeVanDrawerHost(UserControl _uc,DrawerPosition _drawerPosition)
        {
            InitializeComponent();
            this.ChangeOwner();
            // Has to follow InitializeComponent, because it changes borderMain, which exists only
            // once the markup is loaded.
            this.ChangeDrawerPosition(_drawerPosition);
            uc = _uc;
        }

        void ChangeDrawerPosition(DrawerPosition _drawerPosition)
        {
            // Each edge keeps the two outer corners square and rounds the two facing the window's
            // interior, with a 20-unit inset along the sides; a value not listed keeps the layout
            // from the markup.
            switch (_drawerPosition)
            {
                default:
                    break;
                case DrawerPosition.Top:
                    this.borderMain.CornerRadius = new System.Windows.CornerRadius(0, 0, 20, 20);
                    this.borderMain.Margin = new Thickness(20, 0, 20, 0);
                    this.borderMain.VerticalAlignment = VerticalAlignment.Top;
                    this.borderMain.HorizontalAlignment = HorizontalAlignment.Stretch;
                    break;
                case DrawerPosition.Bottom:
                    this.borderMain.CornerRadius = new System.Windows.CornerRadius(20, 20, 0, 0);
                    this.borderMain.Margin = new Thickness(20, 0, 20, 0);
                    this.borderMain.VerticalAlignment = VerticalAlignment.Bottom;
                    this.borderMain.HorizontalAlignment = HorizontalAlignment.Stretch;
                    break;
                case DrawerPosition.Left:                    
                    this.borderMain.CornerRadius = new System.Windows.CornerRadius(0, 20, 20, 0);
                    this.borderMain.Margin = new Thickness(0, 20, 0, 20);
                    this.borderMain.HorizontalAlignment = HorizontalAlignment.Left;
                    this.borderMain.VerticalAlignment = VerticalAlignment.Stretch;
                    break;
                case DrawerPosition.Right:
                    this.borderMain.CornerRadius = new System.Windows.CornerRadius(20, 0, 0, 20);
                    this.borderMain.Margin = new Thickness(0, 20, 0, 20);
                    this.borderMain.HorizontalAlignment = HorizontalAlignment.Right;
                    this.borderMain.VerticalAlignment = VerticalAlignment.Stretch;
                    break;
            }
        }

        private void ChangeOwner()
        {
            // Runs before this window is shown, so it picks another window; the owner stays null
            // when no window is active.
            Window w = System.Windows.Application.Current.Windows
                .OfType<System.Windows.Window>()
                .FirstOrDefault(w => w.IsActive);

            this.Owner = w;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (uc == null)
            {
                Close();
                return;
            }
            // Stretching makes the control fill the whole drawer along its edge instead of keeping
            // its own desired size.
            this.uc.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            this.uc.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            this.dialogItem.Content = uc;
            this.AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(HandleKeyDownEvent));
            this.Closed += Window_Closed;

        }

        private void Window_Closed(object sender, EventArgs e)
        {
            this.RemoveHandler(Keyboard.KeyDownEvent, new KeyEventHandler(HandleKeyDownEvent));
            dialogItem.Content = null;
            uc = null;
        }
        private void HandleKeyDownEvent(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (borderMain != null)
            {
                // The press is measured in borderMain's own coordinates, so the border spans 0,0
                // to its actual width and height; with a 300-wide border a press at x = 320 falls
                // outside and closes the drawer.
                System.Windows.Point mousePosition = e.GetPosition(borderMain);
                System.Windows.Rect actualUserControlPosition = new System.Windows.Rect(0, 0, borderMain.ActualWidth, borderMain.ActualHeight);
                if (!actualUserControlPosition.Contains(mousePosition))
                {
                    Close();
                }
            }
        }
    }
}
