/*
 * Renders the Data string as a QR code in imgQrHolder. Each change to Data builds a QRCoder bitmap
 * and saves it as BMP into a memory stream. That stream is loaded into a frozen WPF BitmapImage,
 * which becomes the image source.
 */
using QRCoder;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PelbeVan.UI
{
    /// <summary>
    /// Interaction logic for uc_qrgenerate.xaml
    /// </summary>
    public partial class UC_QrGenerate : UserControl
    {   public UC_QrGenerate()
        {
            InitializeComponent();
        }
        public string Data
    {
        get => (string)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
            
    }

    /// <summary>
    /// The metadata has only a callback, so the default is null and generation runs only after Data
    /// is set.
    /// </summary>
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(
            "Data",
            typeof(string),
            typeof(UC_QrGenerate),
            new PropertyMetadata(OnDataPropertyChanged));

    private static void OnDataPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is UC_QrGenerate control)
        {
            control.GenerateQRCode();
        }
    }

        // Generates the QR code image and shows it
        private void GenerateQRCode()
        {
            QRCodeGenerator qrGenerator = new QRCodeGenerator();

            // Null or empty Data returns early, leaving any previous image shown.
            if (string.IsNullOrEmpty(Data)) return;
           // Uses the lowest error-correction level, L, and 30 pixels per module.
           Bitmap bitMap = new QRCode(qrGenerator.CreateQrCode(Data, QRCodeGenerator.ECCLevel.L)).GetGraphic(30);
            // Save bitmap to memory stream
            MemoryStream ms = new MemoryStream();
            bitMap.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);

            // Convert to WPF BitmapImage
            BitmapImage bmpImage = new BitmapImage();
            bmpImage.BeginInit();
            // The stream must be rewound after the save, or BitmapImage would read from its end.
            ms.Seek(0, SeekOrigin.Begin);
            bmpImage.StreamSource = ms;
            bmpImage.EndInit();
            bmpImage.Freeze(); // optional, for cross-thread use

            // Set image source
            imgQrHolder.Source = bmpImage;
        }

      

       
    }
}
