/*
 * Page code-behind that only binds a new SupplierMergeVM as its DataContext, set before
 * InitializeComponent so the XAML bindings resolve against it.
 */
using System.Windows;
using System.Windows.Controls;


using PelbeVan.cs;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.VM.Purchase;

using static ZendeRix.cs.PelbeVanHelper1;


namespace PelbeVan.Inventoryx
{
    public partial class SupplierMerge : System.Windows.Controls.Page
    {
        SupplierMergeVM VM = new SupplierMergeVM();
        public SupplierMerge()
        {

            DataContext = VM;
            InitializeComponent();
        }
    }
}
