/*
 * Adds a new job-card type to pelbevan_pref as a JSON row with mode 'jobcard', after checking that
 * no stored row has the same jobcardtype value.
 */
using System.Windows;
using System.Windows.Controls;

using ZendeRix.Models;
using ZendeRix.cs;
using Newtonsoft.Json;
using PelbeVan.cs;

namespace PelbeVan.CRM.JobCard
{
    public partial class jobhead : System.Windows.Window
    {
        /// <summary>
        /// Static, so every window instance binds the same object. The title is cleared only after
        /// a successful add, and an unsaved title carries over to the next opening.
        /// </summary>
        private static jobcardtyp _jbctype = new jobcardtyp();


        public jobhead()
        {
            this.InitializeComponent();
            this.DataContext = _jbctype;
        
        }

        private void Jobtype_Click(object sender, RoutedEventArgs e)
        {
            // The blank check reads the text box, while the duplicate query and the insert read
            // the bound model.
            if(jobtype.Text == "")
            {
                MessageBox1.Alert("Job title should not be blank!", "", ZendeRix.Constants.MessageType.NO);
                jobtype.Focus();
                return;
            }
            // The JSON path extracts jobcardtype, and any non-empty result means a row with that
            // title already exists.
            string jobtypes = PelbeVanDb.MySQLString("SELECT COALESCE(`moredetails`->>'$.jobcardtype','') FROM `pelbevan_pref` WHERE `mode`='jobcard' AND COALESCE(`moredetails`->>'$.jobcardtype','')='"+ PelbeVanDb.MEs(_jbctype.jobcardtype) + "' ; ");

            if(!string.IsNullOrEmpty(jobtypes))
            {
               
                MessageBox1.Alert("Job title '" + _jbctype.jobcardtype + "' already exist;", "", ZendeRix.Constants.MessageType.NO);
                jobtype.Focus();
                jobtype.CaretIndex = jobtype.Text.Length;
                jobtype.SelectAll();
                return;
            }


            var balance = JsonConvert.SerializeObject(_jbctype);
            PelbeVanDb.MySQLWork("INSERT INTO pelbevan_pref (`mode`, `moredetails`) Values ('jobcard','" + PelbeVanDb.MEs( balance) + "')", "JOBCARD TYPE ADDED", "");

            _jbctype.jobcardtype = "";
            this.Close();
        }
    }
}
