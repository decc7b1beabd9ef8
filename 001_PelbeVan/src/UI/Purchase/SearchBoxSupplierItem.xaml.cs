/*
 * Code-behind for a supplier list entry; its constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace PelbeVan.UI.Purchase
{
    /// <summary>
    /// 采购模块供应商列表单项。
    /// </summary>
    public partial class SearchBoxSupplierItem : UserControl
    {
        public SearchBoxSupplierItem()
        {
            InitializeComponent();
        }
    }
}
