/*
 * Code-behind for the GalnorioItemSync page. Its constructor only builds the XAML-declared visual
 * tree through InitializeComponent and adds no handlers or state here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using PelbeVan.cs;
using PelbeVan.Class.Printer;
using PelbeVan.Class.Sales;
using PelbeVan.Class.Tools;

namespace PelbeVan.Pages.More
{
    /// <summary>
    /// Interaction logic for GalnorioItemSync.xaml
    /// </summary>
    public partial class GalnorioItemSync : Page
    {
        public GalnorioItemSync()
        {
            InitializeComponent();
        }
    }
}
