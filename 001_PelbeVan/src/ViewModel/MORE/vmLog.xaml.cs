/*
 * Shows the full poslog table in the logsss control when its button is clicked.
 */
using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.MORE
{
    /// <summary>
    /// Interaction logic for vmLog.xaml
    /// </summary>
    public partial class vmLog : UserControl
    {
        public vmLog()
        {
            InitializeComponent();


        }

        private void Button_Click_183(object sender, RoutedEventArgs e)
        {
            // The query result is set as the DataContext, so the bindings in the XAML decide which
            // columns appear.
            logsss.DataContext = PelbeVanDb.MySQLSelectAda("SELECT * from poslog");
        }
    }
}
