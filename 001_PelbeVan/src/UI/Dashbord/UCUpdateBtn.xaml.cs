/*
 * Shows a restart button for an app update held by the shared AppUpdateVM.Instance, which is also
 * the control's data context. A click asks for confirmation in a dialog whose body is built in
 * code from the view model's version label and release notes. It then calls RestartToUpdate and
 * shows any error text that comes back. The button stays disabled while the dialog and the restart
 * call are in progress.
 */
using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.VM;
using System.Windows.Controls;
using System.Windows.Media;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;

namespace PelbeVan.UI.Dashbord
{
    public partial class UCUpdateBtn : UserControl
    {
        public UCUpdateBtn()
        {
            InitializeComponent();
            DataContext = AppUpdateVM.Instance;
        }

        private async void Restart_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var vm = AppUpdateVM.Instance;
            // Clicks before the update is ready do nothing, and the button is not disabled in that
            // case.
            if (!vm.IsReady) return;

            // Disabled before the first await so repeated clicks cannot open several dialogs; the
            // finally block re-enables it on every exit, including the early returns and
            // exceptions.
            RestartButton.IsEnabled = false;
            try
            {
                var confirm = await cs.MessageBox1.ShowMD(
                    BuildDialogContent(vm),
                    "Update PelbeVan",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    false, "Restart now", "", "Later");

                // Any result other than Primary returns without restarting.
                if (confirm != MessageBoxResult.Primary) return;

                // A null return means there is nothing to report; non-null text is shown in a
                // warning dialog.
                string? error = vm.RestartToUpdate();
                if (error != null)
                {
                    await cs.MessageBox1.ShowMD(
                        error, "Update PelbeVan",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally { RestartButton.IsEnabled = true; }
        }

        /// <summary>
        /// Builds a heading with the version and a warning about unsaved work, and adds a
        /// release-notes box only when the notes are non-empty.
        /// </summary>
        private static StackPanel BuildDialogContent(AppUpdateVM vm)
        {
            var panel = new StackPanel { MaxWidth = 460 };

            panel.Children.Add(new TextBlock
            {
                Text = "PelbeVan " + vm.VersionLabel + " is ready to install.",
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
            panel.Children.Add(new TextBlock
            {
                Text = "PelbeVan will close and reopen on the new version. Anything " +
                       "unsaved will be lost — finish the current bill first.",
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 8, 0, 0),
                Opacity = 0.85
            });

            string notes = vm.ReleaseNotes;
            if (notes.Length > 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "What's new",
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Margin = new System.Windows.Thickness(0, 14, 0, 4)
                });
                // If the brush resource is not found, the as cast yields null and the box has no
                // background; MaxHeight 180 makes long notes scroll instead of growing the dialog.
                panel.Children.Add(new System.Windows.Controls.Border
                {
                    CornerRadius = new System.Windows.CornerRadius(6),
                    Padding = new System.Windows.Thickness(10, 8, 10, 8),
                    Background = System.Windows.Application.Current
                        .TryFindResource("ControlFillColorDefaultBrush") as Brush,
                    Child = new ScrollViewer
                    {
                        MaxHeight = 180,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content = new TextBlock
                        {
                            Text = notes,
                            TextWrapping = System.Windows.TextWrapping.Wrap,
                            FontSize = 12,
                            Opacity = 0.9
                        }
                    }
                });
            }
            return panel;
        }
    }
}
