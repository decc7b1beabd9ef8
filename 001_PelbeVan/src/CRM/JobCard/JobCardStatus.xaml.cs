/*
 * Maintains the job-card status list stored as JSON in the pelbevan_pref row whose mode is
 * 'jobcardstatus'. The list is loaded once when the window opens, then added to and trimmed in
 * memory. Only the Save button writes it back, by deleting the row and inserting a fresh one, so
 * closing any other way discards the changes.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models;
using ZendeRix.cs;
using Newtonsoft.Json;
using System.Linq;
using PelbeVan.cs;
using ZendeRix.Constants;

namespace PelbeVan.CRM.JobCard
{

    public partial class JobCardStatus : System.Windows.Window
    {

        JobCardStatusList jsList = new JobCardStatusList();
        /// <summary>
        /// This form model is bound to the entry fields; Add stores a ShallowCopy of it, not the
        /// bound object.
        /// </summary>
        JobCardStatusModel jsm = new JobCardStatusModel();
        public JobCardStatus()
        {
            this.InitializeComponent();

            this.grdSingle.DataContext = jsm;
            LoadStatus();
        }

        private void LoadStatus()
        {
            var b = PelbeVanDb.MySQLString("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='jobcardstatus'; ");

            // If the stored text is not valid JSON, the empty list created with the field is kept.
            if (b.IsValidJson())
            {
                jsList = JsonConvert.DeserializeObject<JobCardStatusList>(b);
            }


            ListStatus.ItemsSource = jsList.Data;
        }

        private void Jobtype_Click(object sender, RoutedEventArgs e)
        {
            if (txtStatus.Text == "")
            {
                MessageBox1.Alert("Job status should not be blank!", "", MessageType.NO);
                txtStatus.Focus();
                return;
            }
            // The duplicate check ignores case, so 'Open' blocks 'OPEN'.
            if (jsList.Data.Where(x => x.Status.ToLower() == txtStatus.Text.ToLower()).Count() > 0)
            {

                MessageBox1.Alert("Job status '" + txtStatus.Text + "' already exist;", "", MessageType.NO);
                txtStatus.Focus();
                txtStatus.CaretIndex = txtStatus.Text.Length;
                txtStatus.SelectAll();
                return;
            }

            // A new status is ordered after the highest Ord present, so with 3 and 7 stored it
            // gets 8. The first status keeps whatever Ord the form model already holds.
            if (jsList.Data.Count > 0)
            {
                jsm.Ord = jsList.Data.Max(x => x.Ord) + 1;
            }

            jsList.Data.Add(jsm.ShallowCopy());
            ListStatus.Items.Refresh();
            jsm.Dispose();
        }

        private void chipTag_DeleteClick(object sender, RoutedEventArgs e)
        {
            var ctx = (sender as MaterialDesignThemes.Wpf.Chip).DataContext;
            // Removes the status from memory only; Save is what persists the change.
            jsList.Data.Remove((ctx as JobCardStatusModel));
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var balance = JsonConvert.SerializeObject(jsList, ZendeRixHelper.JsonSettings);

            PelbeVanDb.MySQLWork("DELETE FROM `pelbevan_pref` WHERE `mode`='jobcardstatus'; INSERT INTO pelbevan_pref (`mode`, `moredetails`) Values ('jobcardstatus','" + PelbeVanDb.MEs(balance) + "')", "JOBCARD STATUS LIST UPDATED", "");

            this.Close();

        }
    }
}
