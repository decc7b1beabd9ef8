using System.Windows.Media;

namespace ZendeRix
{
    /// <summary>A named highlight colour, as report grids list them in XAML (e.g. the dead-stock rows).</summary>
    public class AdvancedColorAndName
    {
        public string Name { get; set; } = "";
        public SolidColorBrush Color { get; set; }
    }
}
