using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCBatchItem.xaml
    /// </summary>
    public partial class UCBatchItem : UserControl
    {
        /// <summary>
        /// Pure view with no code-behind logic; all behaviour comes from the XAML and its bindings.
        /// </summary>
        public UCBatchItem()
        {
            InitializeComponent();
        }
    }
}
