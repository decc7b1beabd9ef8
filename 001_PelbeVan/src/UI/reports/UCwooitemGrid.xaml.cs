/*
 * Row template for an online item grid whose buttons forward row actions to
 * PelbeVanOnlineItemHelper. Each handler passes the shared AllMainOnlineModel from Tag and the
 * row's PelbevanItems from DataContext to one helper call and awaits it. Two actions, removing an
 * update and editing the item, then reload the item search through LoadWooItemSearch so the grid
 * shows the change. The merge action runs only when the shared model already holds a selected
 * online item id.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.UIModel;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCwooitemGrid.xaml
    /// </summary>
    public partial class UCwooitemGrid : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Each handler reads two contexts. Tag holds the AllMainOnlineModel shared by the grid,
        /// and DataContext holds this row's PelbevanItems. If either is of another type, the `as`
        /// casts pass null to the helper.
        /// </summary>
        public UCwooitemGrid()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Toggles the extra-actions panel between shown and collapsed; Collapsed rather than
        /// Hidden means the panel takes no layout space when closed.
        /// </summary>
        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            wpMore.Visibility = wpMore.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        

        /// <summary>
        /// These handlers are async void because WPF event handlers return void, so an exception
        /// from a helper is not caught here.
        /// </summary>
        private async void Button_Click_41(object sender, System.Windows.RoutedEventArgs e)
        {
            await ZendeRix.cs.PelbeVanOnlineItemHelper.Onlinedelete(Tag as AllMainOnlineModel, DataContext as PelbevanItems);
        }

        private async void Button_Click_111(object sender, System.Windows.RoutedEventArgs e)
        {
            await ZendeRix.cs.PelbeVanOnlineItemHelper.OnlineDisable(Tag as AllMainOnlineModel, DataContext as PelbevanItems);
        }

        private async void Button_Click_228(object sender, System.Windows.RoutedEventArgs e)
        {
            await ZendeRix.cs.PelbeVanOnlineItemHelper.OnlineEnable(Tag as AllMainOnlineModel, DataContext as PelbevanItems);
        }

        private async void Button_Click_214(object sender, System.Windows.RoutedEventArgs e)
        {
            await ZendeRix.cs.PelbeVanOnlineItemHelper.OnlineSync(Tag as AllMainOnlineModel, DataContext as PelbevanItems);
        }

        private async void Button_Click_image(object sender, System.Windows.RoutedEventArgs e)
        {
            await ZendeRix.cs.PelbeVanOnlineItemHelper.OnlineimageUpload(Tag as AllMainOnlineModel, DataContext as PelbevanItems);
        }

        private async void Button_Click_011(object sender, System.Windows.RoutedEventArgs e)
        {
            // The search reload starts only after RemoveUpdate completes, so the refreshed list
            // reflects the removal.
            await ZendeRix.cs.PelbeVanOnlineItemHelper.RemoveUpdate(Tag as AllMainOnlineModel, DataContext as PelbevanItems);
            await ZendeRix.cs.PelbeVanOnlineItemHelper.LoadWooItemSearch(Tag as AllMainOnlineModel);
        }

        private async void Button_Click_imageVariant(object sender, System.Windows.RoutedEventArgs e)
        {
            await ZendeRix.cs.PelbeVanOnlineItemHelper.VariantImage(Tag as AllMainOnlineModel, DataContext as PelbevanItems);
        } 
         private async void Button_dele_variant(object sender, System.Windows.RoutedEventArgs e)
          {
            await ZendeRix.cs.PelbeVanOnlineItemHelper.DeleteAllVariant(Tag as AllMainOnlineModel, DataContext as PelbevanItems);
             
        }

         private async void Single_dele_variant(object sender, System.Windows.RoutedEventArgs e)
        {
            await ZendeRix.cs.PelbeVanOnlineItemHelper.DeleteSingleVariant(Tag as AllMainOnlineModel, DataContext as PelbevanItems);
        }

        private async void Button_Click_220(object sender, System.Windows.RoutedEventArgs e)
        {
            await ZendeRix.cs.PelbeVanOnlineItemHelper.StockUpdate(Tag as AllMainOnlineModel, DataContext as PelbevanItems);
        }

        private async void Button_Click_219(object sender, System.Windows.RoutedEventArgs e)
        {
            // The pattern match handles rows without an item, and the row's UID is the key handed
            // to OpenEditItem.
            if (DataContext is PelbevanItems Mdl)
            {
                string skey = Mdl.UID;
                ZendeRix.cs.PelbeVanItemHelper2.GetService().OpenEditItem(skey);
                // The online search is reloaded afterwards so that edited values can show in the
                // grid.
                await ZendeRix.cs.PelbeVanOnlineItemHelper.LoadWooItemSearch(Tag as AllMainOnlineModel);
            }
            else
            {
                PelbeVan.cs.MessageBox1.ShowE("Please select a row");
            }
        }

        private async void Button_Click_999(object sender, System.Windows.RoutedEventArgs e)
        {
            // The merge needs an online item already picked in the shared model: a null or empty
            // oitemsTemp.itemid shows the prompt instead.
            if (Tag is AllMainOnlineModel all && all.oitemsTemp.itemid != null && all.oitemsTemp.itemid != "")
            {
                await ZendeRix.cs.PelbeVanOnlineItemHelper.onlineItemIdMerge(Tag as AllMainOnlineModel, DataContext as PelbevanItems);
            }
            else
            {
                PelbeVan.cs.MessageBox1.ShowE("Please select a row from online items ");
            }
        }
    }
}
