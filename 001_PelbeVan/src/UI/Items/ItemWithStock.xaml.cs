using PelbeVan.products;
using PelbeVan.Settings;
using System.Windows.Controls;
using PelbeVan.Tools;
using Notification.Wpf;
using PelbeVan.dataBackup;
using PelbeVan.auth;
using PelbeVan.Core.Data.Mapper;
using PelbeVan.Core.Models;

namespace PelbeVan.UI.Items
{
    public partial class ItemWithStock : UserControl
    {
        public ItemWithStock()
        {
            // Only this call assigns bg, namet and namet_Copy1 from the XAML, so setting the
            // labels must come after it.
            InitializeComponent();
        }
    }
}
