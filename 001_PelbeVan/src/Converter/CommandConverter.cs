/*
 * Lets bindings hand an ICommandBase to WPF command properties by wrapping it in a new
 * CommandAdapter on each conversion; any other value converts to null, and ConvertBack throws.
 */
using ZendeRix.VM;

using System.Windows.Data;




namespace PelbeVan.Converter
{
    public class CommandConverter: IValueConverter

    {
        public object Convert(object value,System.Type targetType,
            object parameter,System.Globalization.CultureInfo culture)
        {
            if (value is ICommandBase command)
                return new cs.CommandAdapter(command);
            return null;

        }
        public object ConvertBack(object value, System.Type targetType,
          object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }   
}
