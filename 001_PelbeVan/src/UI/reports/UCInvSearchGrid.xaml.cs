using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZendeRix.VM.Sales;

namespace PelbeVan.UI.reports
{
	public partial class UCInvSearchGrid : UserControl
	{
		public UCInvSearchGrid()
		{
			this.InitializeComponent();
		}

		private void DeliverySplit_Loaded(object sender, RoutedEventArgs e)
		{
			// Copies this control's DataContext to deliveryMenu every time the split button loads.
			deliveryMenu.DataContext = DataContext;
		}

		// Ensure the expanded card is scrolled into view down to the bottom of its action bar.
		private void InvExpander_Expanded(object sender, RoutedEventArgs e)
		{
			// Delivery orders load only when the view model allows creating one. The load is not
			// awaited, so expanding never waits on it.
			if (DataContext is InvoiceReportSingle vm && vm.ShowCreateDeliveryOrder)
			{
				deliveryMenu.DataContext = vm;
				_ = vm.Delivery.LoadAsync();
			}

			// Queued at Loaded priority so the expanded content has been laid out and ActualHeight
			// and positions are current.
			Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() =>
			{
				// The card may have collapsed or been hidden before this queued call runs.
				if (!invExpander.IsExpanded || !invExpander.IsVisible || !actionsBar.IsVisible) return;
				try
				{
					// Bottom of actionsBar in expander coordinates. A bar at Y=120 that is 40 high
					// gives 160, so the rectangle from 0 to 160 is brought into view.
					var p = actionsBar.TranslatePoint(
						new Point(0, actionsBar.ActualHeight), invExpander);
					double bottom = Math.Max(0, p.Y);
					double width = Math.Max(0, invExpander.ActualWidth);
					if (bottom > 0 && width > 0)
						invExpander.BringIntoView(new Rect(0, 0, width, bottom));
				}
				catch (InvalidOperationException) { /* not in visual tree yet */ }
			}));
		}

		// When the items list is already at its edge, pass the wheel on to the parent
		// scroll viewer instead of swallowing it.
		private void ItemsScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (!(sender is ScrollViewer sv) || e.Handled) return;
			bool atTop = sv.VerticalOffset <= 0;
			bool atBottom = sv.VerticalOffset >= sv.ScrollableHeight;
			// Positive Delta means wheel up. While the list can still move that way, it keeps the
			// event.
			if ((e.Delta > 0 && !atTop) || (e.Delta < 0 && !atBottom)) return;
			e.Handled = true;
			// Re-raised as a bubbling MouseWheel from this control so an ancestor ScrollViewer
			// scrolls instead.
			RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
			{
				RoutedEvent = UIElement.MouseWheelEvent,
				Source = this
			});
		}
	}
}
