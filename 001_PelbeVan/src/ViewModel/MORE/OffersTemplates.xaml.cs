/*
 * Code-behind for a user control that binds its XAML view to a view model and passes a button
 * click to that model's coupon generation.
 */
using ICSharpCode.SharpZipLib.Zip;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualBasic;
using CheckBox = System.Windows.Controls.CheckBox;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using System.Security.Cryptography;
using ZendeRix.VM;

namespace PelbeVan.ViewModel.MORE
{
    public partial class OffersTemplates : UserControl
    {
        /// <summary>
        /// Created during field initialization, so it already exists when the constructor assigns
        /// it as DataContext.
        /// </summary>
        public OffersTemplatesVM VM { get; set; } = new OffersTemplatesVM();

        public OffersTemplates()
        {
            InitializeComponent();
            // Bindings in the markup resolve against VM from this point on.
            this.DataContext = VM;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            VM.GenerateCoupons();
        }
    }
}
