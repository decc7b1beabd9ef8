/*
 * Dialog window that saves a lead result as JSON in pelbevan_pref under the LeadResult mode.
 * Losing focus on the text box and clicking the add button run the same save, which does nothing
 * when the text is empty.
 */
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Windows;

namespace PelbeVan.CRM
{
    public partial class LeadsReultAdd : Window
    {
        /// <summary>
        /// Static, so every instance of this window binds to and writes through the same LeadResult
        /// object, which the save disposes after inserting.
        /// </summary>
        static LeadResult result = new LeadResult();
        public LeadsReultAdd()
        {
            InitializeComponent();
            DataContext = result;
        }

        private void Result_LostFocus(object sender, RoutedEventArgs e)
        {
            SaveData();
        }

        private void ResultAddbtn_Click(object sender, RoutedEventArgs e)
        {
            SaveData();
        }

        void SaveData()
        {
            if (!string.IsNullOrEmpty(Result.Text))
            {
                result.LResult = Result.Text;
                string json = JsonConvert.SerializeObject(result);
                PelbeVanDb.MySQLWork("INSERT INTO pelbevan_pref (`mode`, `moredetails`) Values ('LeadResult','" + PelbeVanDb.MEs(json) + "')", "LeadResult Added Successfully", "");
                result.Dispose();
                this.Close();
            }
        }

        private void dialogueHost_DialogClosing(object sender, DialogClosingEventArgs eventArgs)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            dialogueHost.IsOpen = true;
        }
    }
}
