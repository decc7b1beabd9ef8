/*
 * Code-behind that only loads the item sync page's XAML.
 */
using System.Windows.Controls;

namespace PelbeVan.Pages.More
{
    public partial class EvdavexItemSync : Page
    {
        public EvdavexItemSync()
        {
            InitializeComponent();
        }
    }
}
