/*
 * Code-behind for the "More" panel control; its constructor only loads the XAML that defines the
 * panel.
 */
using System.Windows;
using System.Windows.Controls;
using Button = Wpf.Ui.Controls.Button;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// 「更多」面板：电子小票重印 / 税务发票 PDF。
    /// </summary>
    public partial class UI_fatooraCard : UserControl
    {
        public UI_fatooraCard()
        {
            InitializeComponent();
        }
    }
}
