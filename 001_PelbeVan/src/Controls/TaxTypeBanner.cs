/*
 * A WPF Border that shows an info banner with an icon, a bold fixed title, the Message text and a
 * button that calls the government rules helper. Setting Message rewrites the text runs and
 * collapses the banner when the message is null, empty or whitespace. The visual tree is built
 * once in the constructor, and afterwards only the runs change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Wpf.Ui.Controls;
using PelbeVan.cs;

namespace PelbeVan.Controls
{
	public sealed class TaxTypeBanner : Border
	{
		/// <summary>
		/// Kept as fields so ShowMessage can change the text without rebuilding the TextBlock.
		/// </summary>
		private readonly Run _title = new Run { FontWeight = FontWeights.SemiBold };
		private readonly Run _body = new Run();

		public string Message
		{
			get => (string)GetValue(MessageProperty);
			set => SetValue(MessageProperty, value);
		}

		/// <summary>
		/// WPF runs the change callback only when the value differs from the empty default, so the
		/// constructor must hide the banner itself.
		/// </summary>
		public static readonly DependencyProperty MessageProperty =
			DependencyProperty.Register(
				nameof(Message),
				typeof(string),
				typeof(TaxTypeBanner),
				new PropertyMetadata(string.Empty, (d, e) => ((TaxTypeBanner)d).ShowMessage(e.NewValue as string))
			);

		private void ShowMessage(string message)
		{
			Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
			_title.Text = "No tax type is set. ";
			_body.Text = message ?? "";
		}

		public TaxTypeBanner()
		{
			Visibility = Visibility.Collapsed;
			CornerRadius = new CornerRadius(8);
			Padding = new Thickness(12, 8, 12, 8);
			Margin = new Thickness(0, 8, 0, 0);
			Background = new SolidColorBrush(Color.FromArgb(38, 47, 111, 222));
			BorderBrush = new SolidColorBrush(Color.FromArgb(102, 47, 111, 222));
			BorderThickness = new Thickness(1);
			var icon = new SymbolIcon
			{
				Symbol = SymbolRegular.Info20,
				FontSize = 20,
				Margin = new Thickness(0, 0, 10, 0),
				VerticalAlignment = VerticalAlignment.Center,
				Foreground = new SolidColorBrush(Color.FromRgb(91, 143, 240))
			};
			DockPanel.SetDock(icon, Dock.Left);

			var button = new Wpf.Ui.Controls.Button
			{
				Content = "Government Rules",
				Margin = new Thickness(10, 0, 0, 0),
				VerticalAlignment = VerticalAlignment.Center,
				Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary
			};
			button.Click += (_, _) => { PelbeVanMainHelper.GovRulesRegulations(); };
			DockPanel.SetDock(button, Dock.Right);

			var text = new System.Windows.Controls.TextBlock
			{
				TextWrapping = TextWrapping.Wrap,
				VerticalAlignment = VerticalAlignment.Center
			};
			text.Inlines.Add(_title);
			text.Inlines.Add(_body);

			var panel = new DockPanel();
			panel.Children.Add(icon);
			panel.Children.Add(button);
			// The text is added last, so the DockPanel gives it the space left between the icon
			// and the button.
			panel.Children.Add(text);

			Child = panel;
		}
	}
}
