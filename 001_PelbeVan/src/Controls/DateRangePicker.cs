using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PelbeVan.Controls
{
    /// <summary>
    /// Two date pickers side by side for a report period: DateFrom and DateTo follow the picked
    /// dates and setting them from code moves the pickers.
    /// </summary>
    public class DateRangePicker : UserControl
    {
        public static readonly DependencyProperty DateFromProperty = DependencyProperty.Register(nameof(DateFrom), typeof(DateTime?),
            typeof(DateRangePicker), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty DateToProperty = DependencyProperty.Register(nameof(DateTo), typeof(DateTime?),
            typeof(DateRangePicker), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public DateTime? DateFrom
        {
            get => (DateTime?)GetValue(DateFromProperty);
            set => SetValue(DateFromProperty, value);
        }

        public DateTime? DateTo
        {
            get => (DateTime?)GetValue(DateToProperty);
            set => SetValue(DateToProperty, value);
        }

        public DateRangePicker()
        {
            var from = new DatePicker { Margin = new Thickness(0, 0, 4, 0) };
            from.SetBinding(DatePicker.SelectedDateProperty, new Binding(nameof(DateFrom)) { Source = this, Mode = BindingMode.TwoWay });
            var to = new DatePicker();
            to.SetBinding(DatePicker.SelectedDateProperty, new Binding(nameof(DateTo)) { Source = this, Mode = BindingMode.TwoWay });
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { from, to } };
        }
    }
}
