/*
 * Sets the resource values that style the top action buttons.
 */
using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;

namespace PelbeVan.UI.Sales;

public partial class UC_RestTopActionButtons : UserControl
{
    public UC_RestTopActionButtons()
    {
        InitializeComponent();
    }

    public void SetDensity(bool isShort, double windowWidth)
    {
        // Always vertical orientation with the caption visible
        Set("TopBtnOrientation",        Orientation.Vertical);
        Set("TopBtnCaptionVisibility",  Visibility.Visible);
        // Only the caption margin depends on isShort; orientation and caption visibility are
        // always the same.
        Set("TopBtnCaptionMargin",      isShort ? new Thickness(0) : new Thickness(0, 1, 0, 0));
    }

    private void Set(string key, object value)
    {
        // Skips the write when the stored value already equals the new one; Thickness and enum
        // values compare by value.
        if (!Equals(Resources[key], value))
            Resources[key] = value;
    }
}
