/*
 * Code-behind for an item history control; the constructor loads its XAML layout, and the class
 * also defines a mouse double-click handler for cards.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCItemhistory.xaml
    /// </summary>
    public partial class UCItemhistory : UserControl
    {
        public UCItemhistory()
        {
            InitializeComponent();
        }

        private void Card_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {


        }
    }
}
