/*
 * Code-behind for vmSearchLocation. Its constructor only calls InitializeComponent to build the
 * XAML-declared controls, with no handlers or fields defined here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using PelbeVan.cs;
using MySql.Data.MySqlClient;
using PelbeVan.Class.Tools;
using PelbeVan.Class.Print;
using Wpf.Ui.Controls;

namespace PelbeVan.Pages.More
{
    /// <summary>
    /// Interaction logic for vmSearchLocation.xaml
    /// </summary>
    public partial class vmSearchLocation : Page
    {
        public vmSearchLocation()
        {
            InitializeComponent();
        }
    }
}
