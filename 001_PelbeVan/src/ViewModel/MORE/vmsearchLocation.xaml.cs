/*
 * Looks up stock locations by exact code or uid and shows them in itemlocation. The search runs on
 * every text change and again when the button is clicked.
 */
using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;
using MySql.Data.MySqlClient;

namespace PelbeVan.ViewModel.MORE
{
    /// <summary>
    /// Interaction logic for vmSearchLocation.xaml
    /// </summary>
    public partial class vmSearchLocation : UserControl
    {
        public vmSearchLocation()
        {
            InitializeComponent();


        }

        private void Button_Click_152(object sender, RoutedEventArgs e)
        {
            searchloction();
        }

        public void searchloction()
        {
            // A null Text becomes an empty key, and the key is escaped because it is placed inside
            // quoted SQL literals.
            string key = MySqlHelper.EscapeString(locsearch.Text ?? "");
            // Rows are grouped by stock, uid and code, so matches that share all three appear
            // once.
            itemlocation.DataContext = PelbeVanDb.MySQLSelectAda($"SELECT id, code,  name, stock, uid FROM stocklaction where code='{key}' or uid='{key}' group by stock, uid,code;");
            
        }

        private void locsearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            searchloction();
        }

        private void locsearch_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // On Enter the caret moves to the end and all text is selected, so the next
                // keystroke replaces the query.
                locsearch.CaretIndex = locsearch.Text.Length;
                locsearch.SelectAll();
            }
        }
    }
}
