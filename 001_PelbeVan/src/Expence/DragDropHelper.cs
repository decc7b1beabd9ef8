/*
 * Declares an attached bool property, IsDragOver, which is false by default, with the static Get
 * and Set accessors that XAML needs to read and assign it on any DependencyObject.
 */
namespace PelbeVan.Expence
{
    public  class DragDropHelper
    {
       
        public static readonly System.Windows.DependencyProperty IsDragOverProperty = System.Windows.DependencyProperty.RegisterAttached(
            "IsDragOver",
            typeof(bool),
            typeof(DragDropHelper),
            new System.Windows.PropertyMetadata(false));

        public static void SetIsDragOver(System.Windows.DependencyObject element, bool value)
        {
            element.SetValue(IsDragOverProperty, value);
        }

        public static bool GetIsDragOver(System.Windows.DependencyObject element)
        {
            return (bool)element.GetValue(IsDragOverProperty);
        }
    }

   
}
