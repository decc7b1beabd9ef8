/*
 * Code-behind for a user control that only loads its XAML-defined layout when constructed.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.MORE
{
    /// <summary>
    /// Interaction logic for CashBack.xaml
    /// </summary>
    public partial class CashBack : UserControl
    {


        public CashBack()
        {
            // Builds the controls declared in the XAML markup; none exist before this call.
            InitializeComponent();
        }

       

        private void button21_Click(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
