using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ZendeRix.cs;

namespace PelbeVan.UI.Settings
{
    /// <summary>
    /// The organisation's logo on the general settings page: shows the logo the bills and reports
    /// print (print\BusinessLogo.png), lets the user choose another picture or remove it.
    /// </summary>
    public partial class UCOrgLogo : UserControl
    {
        /// <summary>Where the print designs and slips read the business logo.</summary>
        public static string LogoPath => Path.Combine(Directory.GetCurrentDirectory(), "print", "BusinessLogo.png");

        public UCOrgLogo()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e) => ShowLogo();

        private void ShowLogo()
        {
            imgLogo.Source = null;
            if (File.Exists(LogoPath))
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                image.UriSource = new Uri(LogoPath);
                image.EndInit();
                image.Freeze();
                imgLogo.Source = image;
            }
            tbNoLogo.Visibility = imgLogo.Source == null ? Visibility.Visible : Visibility.Collapsed;
            btnRemove.IsEnabled = imgLogo.Source != null;
        }

        /// <summary>The chosen picture is stored as PNG in the logo's place.</summary>
        private void Choose_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" };
            if (dialog.ShowDialog() != true) return;
            try
            {
                var source = new BitmapImage();
                source.BeginInit();
                source.CacheOption = BitmapCacheOption.OnLoad;
                source.UriSource = new Uri(dialog.FileName);
                source.EndInit();
                Directory.CreateDirectory(Path.GetDirectoryName(LogoPath)!);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                using (var file = File.Create(LogoPath))
                    encoder.Save(file);
                ShowLogo();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Logo");
            }
        }

        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (!File.Exists(LogoPath)) return;
            if (await MessageBox2.GetService().ShowMD("Remove the logo from bills and reports?", "Logo") != ZendeRix.Constants.MessageBoxResult.Yes) return;
            try
            {
                File.Delete(LogoPath);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Logo");
            }
            ShowLogo();
        }
    }
}
