/*
 * Dialog window that saves a country entry as JSON in the pelbevan_pref table, tagged with a mode
 * chosen from the caller's window name. The constructor binds the form to a CountryModel and keeps
 * that name. Loading the window opens the dialog host, and closing the dialog closes the window.
 * Saving copies the text box into the model, serializes it, inserts the row, disposes the model
 * and closes the window.
 */
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Windows;

namespace PelbeVan.CRM
{
    public partial class LeadsCountryAdd : Window
    {
        CountryModel _country = new CountryModel();
        string _wdName = "";

        public LeadsCountryAdd(string wdName)
        {
            InitializeComponent();
            DataContext = _country;
            _wdName = wdName;
        }

        public void SaveCountry()
        {
            if (!string.IsNullOrEmpty(Lcountry.Text))
            {
                string txt = "";
                // Any name other than Leads or Customer leaves the mode empty, so the row is
                // inserted with an empty mode.
                if (_wdName == "Leads")
                {
                    txt = "LeadsCountry";
                }
                else if (_wdName == "Customer")
                {
                    txt = "CustomerCountry";
                }

                _country.Country = Lcountry.Text;
                string json = JsonConvert.SerializeObject(_country);
                PelbeVanDb.MySQLWork("INSERT INTO pelbevan_pref (mode,moredetails) VALUES('" + txt + "','" + PelbeVanDb.MEs(json) + "')", "Added", "");
                _country.Dispose();
                this.Close();

            }
            else
            {
                MessageBox1.ShowE("Please enter Country", "");
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SaveCountry();
        }

        private void dialogHost_DialogClosing(object sender, DialogClosingEventArgs eventArgs)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            dialogHost.IsOpen = true;
        }
    }
}
