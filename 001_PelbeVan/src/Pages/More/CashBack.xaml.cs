/*
 * Code-behind for the cashback page; it only builds the XAML-defined controls, and everything
 * shown comes from the markup.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;
using ZendeRix;
using PelbeVan.cs;
using ZendeRix.VM;
using ZendeRix.Models;
using System.Printing;
using System.Windows.Media.TextFormatting;
using Wpf.Ui.Controls;
using System.Net.Mail;
using CommunityToolkit.Mvvm.Messaging;
using LiveCharts.Wpf;
using Newtonsoft.Json;
using QRCoder;
using PelbeVan.Controls;
using System.Windows.Automation;

namespace PelbeVan.Pages.More
{
    public partial class CashBack : Page
    {
        public CashBack()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The button's click does nothing here.
        /// </summary>
        private void button21_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
