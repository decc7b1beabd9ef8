using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace PelbeVan.Pages.Purchase;

/// <summary>
/// Adorner que dibuja una linea horizontal de insercion sobre el elemento adornado,
/// siguiendo el patron
/// <a href="https://learn.microsoft.com/en-us/dotnet/desktop/wpf/controls/adorner-overview"/>.
/// El adorner no recibe eventos de mouse (<see cref="UIElement.IsHitTestVisible"/> = false).
/// </summary>
internal sealed class InsertionLineAdorner : Adorner
{
    private double _insertionY;
    private const double LineHeight = 3;

    public InsertionLineAdorner(UIElement adornedElement) : base(adornedElement)
    {
        // Lets drag-over and drop events reach the list underneath instead of stopping at the
        // line.
        IsHitTestVisible = false;
    }

    /// <summary>
    /// Mueve la linea de insercion a la coordenada Y indicada y fuerza redibujado.
    /// </summary>
    public void SetInsertionY(double y)
    {
        _insertionY = y;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var width = AdornedElement.RenderSize.Width;
        var brush = new SolidColorBrush(Color.FromRgb(0, 120, 212)); // Accent azul estandar WPF
        var pen = new Pen(brush, LineHeight);

        // The pen is centred on the line, so offsetting by half its thickness keeps the stroke
        // just above the insertion point: y = 50 gives a centre of 48.5 and a stroke covering 47
        // to 50.
        dc.DrawLine(pen,
            new System.Windows.Point(0, _insertionY - LineHeight / 2),
            new System.Windows.Point(width, _insertionY - LineHeight / 2));
    }
}
