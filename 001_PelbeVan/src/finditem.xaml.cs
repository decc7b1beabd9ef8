/*
 * Shows one item looked up by uid or barcode, with its pictures, and can query central stock for
 * it. When the window loads it reloads the item list and replaces the shared static
 * `CentralSyncModel`. It then selects the matching item in that model and binds the window to it.
 * The replacement must come before the selection and binding, because both use the new model. The
 * stock button reads the sync id from the selected item.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using ZendeRix.Models;
using Application = System.Windows.Application;

namespace PelbeVan
{
    public partial class Window2
    {
        /// <summary>
        /// Stays empty when no id is passed, and then no item is preselected.
        /// </summary>
        private string UID = "";
        /// <summary>
        /// Path of the main picture found on disk, or empty when the fallback image is shown; `im2`
        /// does the same for the second picture.
        /// </summary>
        private string im1 = "";
        private string im2 = "";
        
        public Window2(string ID)
        {
            InitializeComponent();
            if (!string.IsNullOrEmpty(ID))
            {
                UID = ID;
            }

            // Called without awaiting, so the constructor returns without waiting for it.
            PelbeVanItemHelper.WorkerMethodAsync();
        }
        /// <summary>
        /// The relative "pics" resolves against the current directory, the same folder `imgesload`
        /// reads from. Only `IOException` is caught here.
        /// </summary>
        public void creatfolder()
        {
            string folder = "pics";
            try
            {
                if (!System.IO.Directory.Exists(folder))
                {
                    System.IO.Directory.CreateDirectory(folder);
                }
            }
            catch (System.IO.IOException ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private void loadall(string UID)
        {
            // Matches on either uidx or code, so a barcode works as well as a uid; nothing is
            // selected if nothing matches.
            CentralSyncStatic._centralSync.SelectedItem = ItemsModel._itemList.ItemList
                .Where(item => item.uidx == UID || item.code == UID).FirstOrDefault();
        }
        /// <summary>
        /// For `ss` = "123", pics/123.jpg fills the main image and the first thumbnail, and
        /// pics/123-1.jpg fills the second thumbnail. Each missing file falls back to pelbevan.png.
        /// </summary>
        public void imgesload(string ss)
        {
            string img = string.Format(System.IO.Directory.GetCurrentDirectory() + "/pics/" + ss + ".jpg");
            string img1 = string.Format(System.IO.Directory.GetCurrentDirectory() + "/pics/" + ss + "-1.jpg");
            
            if (System.IO.File.Exists(img))
            {
                mainimg.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(img));
                simg1.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(img));
                im1 = img;
            }
            else
            {
                mainimg.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pelbevan.png", UriKind.Relative));
                simg1.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pelbevan.png", UriKind.Relative));
                im1 = "";
            }

            if (System.IO.File.Exists(img1))
            {
                simg2.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(img1));
                im2 = img1;
            }
            else
            {
                simg2.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pelbevan.png", UriKind.Relative));
                im2 = "";
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ItemsModel._itemList.isItemsLoading = false;
            await PelbeVanItemHelper.LoadItems();

            // Creating a new model discards any selection left by an earlier window that shared
            // this static.
            CentralSyncStatic._centralSync = new CentralSyncModel();
            if (!string.IsNullOrEmpty(UID))
            {
                loadall(UID);
            }
            // Bound last, so the UI first sees the model with the item already selected.
            DataContext = CentralSyncStatic._centralSync;
        }

        private async void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // Does nothing if no item was selected, since SelectedItem would be null.
            var centralSyncID = CentralSyncStatic._centralSync.SelectedItem?.moredetails.CentralSyncId;
            // An empty sync id also stops here.
            if(string.IsNullOrEmpty(centralSyncID)) return;

            await PelbeVanCentralSyncHelper.SearchCentralStock(centralSyncID);
        }
    }
}
