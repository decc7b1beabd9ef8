/*
 * Takes the sender of a click and pulls an ImageSource out of it. The sender can be an Image, a
 * ContentControl whose content is an Image, or a Border whose child is an Image. The source is
 * shown stretched uniformly on black in a new non-modal window owned by the sender's window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelbeVan.UI.Controls
{
    /// <summary>Shows a clicked photo (an <see cref="Image"/> or an element holding one) full size in its own window.</summary>
    public static class PhotoViewer
    {
        public static void ShowFrom(object sender)
        {
            ImageSource source = sender switch
            {
                Image image => image.Source,
                ContentControl { Content: Image inner } => inner.Source,
                Border { Child: Image child } => child.Source,
                _ => null,
            };
            // Any other sender, or an image with no source, opens nothing.
            if (source == null) return;

            var window = new Window
            {
                Title = "Photo",
                Width = 900,
                Height = 700,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = sender is DependencyObject d ? Window.GetWindow(d) : null,
                Background = Brushes.Black,
                Content = new Image { Source = source, Stretch = Stretch.Uniform },
            };
            // Esc closes the viewer.
            window.KeyDown += (_, e) => { if (e.Key == Key.Escape) window.Close(); };
            window.Show();
        }
    }
}
