/*
 * Code-behind for a card user control: it loads its XAML layout and exposes a bindable boolean,
 * ShowAttachedMenus, which defaults to true.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.ViewModel;

namespace PelbeVan.UI
{
    public partial class UCFluentMenuCard : UserControl
    {
        public static readonly DependencyProperty ShowAttachedMenusProperty =
            DependencyProperty.Register(nameof(ShowAttachedMenus), typeof(bool), typeof(UCFluentMenuCard),
                new PropertyMetadata(true));

        public bool ShowAttachedMenus
        {
            // Reads through the dependency property, so bindings and styles can supply this value.
            get => (bool)GetValue(ShowAttachedMenusProperty);
            set => SetValue(ShowAttachedMenusProperty, value);
        }

        public UCFluentMenuCard()
        {
            InitializeComponent();
        }
    }
}
