/*
 * Edits the reward-point settings stored as JSON in pelbevan_pref under mode 'RewardPoints', and
 * lists the points customers earned in a date range. The constructor sets the range from the first
 * of this month through today. It must load the settings before binding, since LoadRewardData
 * replaces the _SalesPoint instance. Saving rewrites the pref row and then calls PelbeVanPrefLoad.
 */
using PelbeVan.cs;

using ZendeRix.Models;
using static ZendeRix.Models.AgentModel;

using System;
using System.Windows;
using System.Windows.Controls;

using Newtonsoft.Json;

namespace PelbeVan.ViewModel.CRM
    {
    public partial class SalesPointsSettings : UserControl
        {
        SalesPoint _SalesPoint = new SalesPoint();
        public SalesPointsSettings()
            {
            InitializeComponent();
            datePointsTo.SelectedDate = DateTime.Today;
            datePointsFrom.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            LoadRewardData();
            DataContext = _SalesPoint;
            }

        public void LoadRewardData()
            {
            string json = ZendeRix.cs.PelbeVanDb.MySQLString("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'RewardPoints'; ");
            // A missing or invalid JSON value keeps the default SalesPoint created with the field.
            if (ZendeRix.cs.ZendeRixHelper.IsValidJson(json))
                {
                _SalesPoint = JsonConvert.DeserializeObject<SalesPoint>(json);
                }
            }

        private void btnSearch_Click(object sender, RoutedEventArgs e)
            {
            SearchSalesPoints();
            }

        public async void SearchSalesPoints()
            {

            if (datePointsFrom.SelectedDate == null)
                {
                MessageBox1.ShowN("From date cannot be null", "Empty date", 2);
                return;
                }

            if (datePointsTo.SelectedDate == null)
                {
                MessageBox1.ShowN("To date cannot be null", "Empty date", 2);
                return;
                }

            // Dates are sent as yyyy-MM-dd, and BETWEEN includes both ends. The left join keeps
            // points whose customer is missing from the account list; for those, CONCAT with a
            // NULL name yields NULL in MySQL.
            string sql = $@"SELECT DATE_FORMAT(c.`date`,'%d-%m-%Y') AS 'Date',CONCAT(c.`cusid`,'\n',x.`Name`) AS 'Customer Name',`narration` AS 'Invoice #', `amount` AS 'Reward' FROM customerpoint c 
LEFT OUTER JOIN ({ZendeRix.Models.Msql.AllAccounts(true)})x ON x.`id` = c.`cusid`  WHERE (c.`date` BETWEEN '{datePointsFrom.SelectedDate.Value.ToString("yyyy-MM-dd")}'
AND '{datePointsTo.SelectedDate.Value.ToString("yyyy-MM-dd")}');";

            dgridPoints.DataContext = await ZendeRix.cs.PelbeVanDb.MySQLSelectAda(sql, true);
            }

        private void Button_Click(object sender, RoutedEventArgs e)
            {
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(_SalesPoint);

            // Delete then insert leaves exactly one RewardPoints row.
            ZendeRix.cs.PelbeVanDb.MySQLWork("DELETE FROM `pelbevan_pref` WHERE `mode` = 'RewardPoints'; INSERT INTO `pelbevan_pref` (`mode`, `moredetails`) VALUES ('RewardPoints', '" +
            ZendeRix.cs.PelbeVanDb.MEs(json) + "');", "Done!");
            ZendeRix.cs.PelbeVanHelper1.PelbeVanPrefLoad();
            }
        }
    }
