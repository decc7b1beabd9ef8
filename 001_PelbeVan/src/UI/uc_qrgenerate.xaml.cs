/*
 * Renders a string as a QR code image inside this control. Setting the bindable Data property
 * fires the change callback, which builds the code with QRCoder at the lowest error-correction
 * level. It then draws the code to a GDI+ bitmap and converts that into a frozen WPF image shown
 * in imgQrHolder. Null or empty data leaves the current image as it is.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using QRCoder;

namespace PelbeVan.UI
{
    public partial class UC_QrGenerate : UserControl
    {
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(nameof(Data), typeof(string),
                typeof(UC_QrGenerate),
                new PropertyMetadata(OnDataPropertyChanged));

        public UC_QrGenerate()
        {
            InitializeComponent();
        }

        public string Data
        {
            get => (string)GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }
        private static void OnDataPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UC_QrGenerate control)
            {
                control.GenerateQRCode();
            }
        }
        private void GenerateQRCode()
        {
            if (string.IsNullOrEmpty(Data))
                return;

            // GetGraphic(30) draws each QR module as a 30-pixel square.
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(Data, QRCodeGenerator.ECCLevel.L))
            using (QRCode qrCode = new QRCode(qrCodeData))
            using (Bitmap bitmap = qrCode.GetGraphic(30))
            {
                BitmapImage bitmapImage = new BitmapImage();
                using (MemoryStream ms = new MemoryStream())
                {
                    bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                    // Rewinds the stream after writing, so the decoder reads the bitmap from its
                    // first byte.
                    ms.Seek(0, SeekOrigin.Begin);

                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = ms;
                    // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                    // when its using block ends.
                    bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();
                    // Freezing makes the image read-only and usable from any thread.
                    bitmapImage.Freeze();
                }

                imgQrHolder.Source = bitmapImage;
            }
        }
    }
}
