/*
 * Edits the customer route list, kept as one JSON row in pelbevan_pref under mode 'RoutCustomer'.
 * On load it refreshes the shared PelbevanPref._RoutesList from the database and binds what its
 * ShallowCopy returns. Add and remove change only that bound list, and nothing reaches the
 * database until Save.
 */
using Newtonsoft.Json;

using PelbeVan.cs;

using ZendeRix.Models;

using System;
using System.Windows;
using System.Windows.Controls;

using static ZendeRix.Models.RoutModelList;




namespace PelbeVan.ViewModel.CRM
    {
    public partial class RouteList : UserControl
        {
        RoutModelList routModelList = new RoutModelList();
        public RouteList()
            {
            InitializeComponent();

            }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
            {
            LoadRoute();
            DataContext = routModelList;

            }


        void LoadRoute()
            {
            PelbevanPref._RoutesList.LoadFromDB();
            routModelList = PelbevanPref._RoutesList.ShallowCopy();

            }



        private void Button_Click_3(object sender, RoutedEventArgs e)
            {
            // Each remove button's DataContext is its row's RoutModelSingle, so that entry is
            // taken out of the bound list.
            routModelList.RouteListV2.Remove((sender as Button).DataContext as RoutModelSingle);
            }

        private void btnSave_Click(object sender, RoutedEventArgs e)
            {

            string sql = $"";


            string json = JsonConvert.SerializeObject(routModelList, ZendeRix.cs.ZendeRixHelper.JsonSettings);
            string type = "RoutCustomer";


            // Deleting before inserting keeps a single row for this mode; both statements go to
            // the database in one MySQLWork call.
            sql += $"DELETE FROM pelbevan_pref where `mode` = '{type}'; INSERT INTO `pelbevan_pref` (`mode`,`moredetails`) Values ('{type}','{ZendeRix.cs.PelbeVanDb.MEs(json)}')";
            ZendeRix.cs.PelbeVanDb.MySQLWork(sql, "Routes Updated");

            }

        private async void btnAdd_Click(object sender, RoutedEventArgs e)
            {
            string oldurl = await MessageBox1.ShowOptions(options: new(), single: false, input: true, title: "Enter new route name", header: "New Route");

            routModelList.AddRouteListV2(oldurl);

            // Rebinds so the view picks up the route just added.
            DataContext = routModelList;
            }

        }
    }
