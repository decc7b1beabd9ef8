/*
 * Pairs a page that only builds its XAML with a converter that shows a stored barcode prefix
 * without its one trailing "$" and adds exactly one back when the edit is written back.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM.Hrm;

namespace PelbeVan.Pages.More.OrgRules
{
	/// <summary>
	/// Interaction logic for OrgRulesSystem.xaml
	/// </summary>
	public partial class OrgRulesSystem : System.Windows.Controls.Page
	{
        public OrgRulesSystem()
		{
			InitializeComponent();
		}

    }

    public sealed class CentralBarcodePrefixDisplayConverter : System.Windows.Data.IValueConverter
    {
        private const string Separator = "$";

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null or non-string values display as empty.
            string text = value as string ?? "";

            // Remove trailing '$' for display
            if (text.EndsWith(Separator, System.StringComparison.Ordinal))
                return text[..^Separator.Length];

            return text;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Trim, then TrimEnd, strip spaces and every trailing '$', so " AB$$ " is stored as
            // "AB$"; blank input stays "" with no separator.
            string text = (value as string ?? "").Trim().TrimEnd('$');

            if (string.IsNullOrEmpty(text))
                return "";

            return text + Separator;
        }
    }
}
