/*
 * Shows referrer records from the agent table whose Status is not "Disable", and lets the user
 * search, add, edit, disable, export and print them. LoadRefer is the one loader: it runs on grid
 * load, on each change to the search box and on the refresh button, and again after each dialog or
 * update so the grid matches the database. The grid's DataContext holds the shared state:
 * LoadRefer sets it, edit and disable act on its selected item, and export and print read it back
 * with an as-cast.
 */
using PelbeVan.cs;
using PelbeVan.CRM;

using ZendeRix.Constants;

using ZendeRix.Models;
using static ZendeRix.Models.AgentModel;

using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Newtonsoft.Json;




namespace PelbeVan.ViewModel.CRM
    {

    public partial class ReferrerList : UserControl
        {
        ReferenceModel _reference = new ReferenceModel();


        public ReferrerList()
            {
            InitializeComponent();

            }

        private void ReferrerSearch_TextChanged(object sender, TextChangedEventArgs e)
            {
            LoadRefer(ReferrerSearch.Text);
            }


        /// <summary>
        /// The add dialog gets a fresh model, and ShowDialog blocks until it closes, so the reload
        /// that follows already sees any record it saved.
        /// </summary>
        private void addReferrerbtn_Click(object sender, RoutedEventArgs e)
            {

            ReferenceModel referenceModel = new ReferenceModel();

            addCusAgent addCusAgent = new addCusAgent(referenceModel);

            addCusAgent.ShowDialog();
            LoadRefer(ReferrerSearch.Text);
            }
        private void Referbtn_Click(object sender, RoutedEventArgs e)
            {
            LoadRefer(ReferrerSearch.Text);
            }

        void LoadRefer(string sear = "")
            {

            try
                {
                // The search is a case-insensitive substring test against the whole moredetails
                // JSON text, not one field, so a term can match keys as well as values, and an
                // empty search ('%%') matches every row. The coalesce makes a row with no Status
                // count as enabled; only the exact value 'Disable' hides a row.
                string sql = "select id,moredetails from agent where coalesce(moredetails->>'$.Status','') != 'Disable' and lower(moredetails) \r\nlike lower('%" + ZendeRix.cs.PelbeVanDb.MEs(sear) + "%');";

                
                
                    ;
                DataTable agentRows = ZendeRix.cs.PelbeVanDb.MySQLSelectAda(sql);

                // On a null or empty result the grid is given an empty list, so no rows from the
                // last successful search stay visible.
                if (agentRows == null || agentRows.Rows.Count == 0)
                    RefferListdt.DataContext = new ObservableCollection<ReferenceModel>();
                // Both early returns leave the empty collection assigned just above in place.
                if (agentRows == null)
                    {
                                     
                    return;
                    }
                else
                    {
                    if (agentRows.Rows.Count == 0)
                        { 
                       
                        return; 
                        }
                    }

                ReferenceListModel referenceListModel = new ReferenceListModel();

                // Each row's moredetails JSON becomes one ReferenceModel. If any row fails to
                // parse, the catch shows the message and the grid keeps the rows from the previous
                // search.
                foreach (var c in agentRows.Rows)
                    {
                    ReferenceModel referenceModels = JsonConvert.DeserializeObject<ReferenceModel>(((DataRow)c)["moredetails"].ToString());

                    referenceListModel.ReferenceList.Add(referenceModels.ShallowCopy());
                    }
                // Export and print cast this DataContext back to
                // ObservableCollection<ReferenceModel>, so assigning any other type here would
                // leave them with null.
                RefferListdt.DataContext = referenceListModel.ReferenceList;
                }
            catch (Exception ex)
                {


                MessageBox1.ShowE(ex.Message);
                }
            }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
            {
            LoadRefer(ReferrerSearch.Text);
            }

        /// <summary>
        /// The dialog receives the grid's own selected object, flagged with editing set to true,
        /// rather than a new one. The grid reloads afterwards however the dialog was closed.
        /// </summary>
        private void EditReferbtn_Click(object sender, RoutedEventArgs e)
            {
            try
                {
                if (RefferListdt.SelectedItem != null)
                    {
                    ReferenceModel item = RefferListdt.SelectedItem as ReferenceModel;
                    if (item != null)
                        {
                        item.editing = true;
                        addCusAgent addCusAgent = new addCusAgent(item);

                        addCusAgent.ShowDialog();
                        }
                    LoadRefer(ReferrerSearch.Text);
                    }
                else
                    {
                    MessageBox1.ShowI("Please Select Referrer");
                    }
                }
            catch (Exception ex)
                {

                MessageBox1.ShowE(ex.Message);
                }

            }

        /// <summary>
        /// Disabling is a soft delete. After a Yes answer, the selected model's Status becomes
        /// "Disable", and the whole model is serialized and written over moredetails in the agent
        /// row whose JSON idx matches. The reload then drops it, because LoadRefer filters that
        /// status out. A No answer changes nothing and skips the reload.
        /// </summary>
        private async void DisbleReferbtn_Click(object sender, RoutedEventArgs e)
            {
            try
                {
                if (RefferListdt.SelectedItem != null)
                    {

                    if (await MessageBox1.ShowMD("Do you want to Update this Referer", "This number already registered\n") == ZendeRix.Constants.MessageBoxResult.Yes)
                        {
                        string? referidx = (RefferListdt.SelectedItem as ReferenceModel).idx;
                        // With no idx there is no row to match, so nothing is written, but the
                        // grid still reloads.
                        if (referidx != null)
                            {
                            ReferenceModel item = RefferListdt.SelectedItem as ReferenceModel;
                            item.editing = true;
                            item.Status = "Disable";
                            string jsonValue = JsonConvert.SerializeObject(item);
                            ZendeRix.cs.PelbeVanDb.MySQLWork("UPDATE `agent` SET moredetails = '" + ZendeRix.cs.PelbeVanDb.MEs(jsonValue) + $"' WHERE moredetails->>'$.idx' = '{ZendeRix.cs.PelbeVanDb.MEs(referidx)}' ");
                            }
                        LoadRefer(ReferrerSearch.Text);
                        }

                    }
                else
                    {
                    MessageBox1.ShowI("Please Select Referrer");
                    }
                }
            catch (Exception ex)
                {

                MessageBox1.ShowE(ex.Message);
                }
            }

        /// <summary>
        /// Takes the same path as the edit button, so a double-click opens the selected referrer
        /// for editing.
        /// </summary>
        private void RefferListdt_MouseDoubleClick(object sender, MouseButtonEventArgs e)
            {
            try
                {
                if (RefferListdt.SelectedItem != null)
                    {
                    ReferenceModel item = RefferListdt.SelectedItem as ReferenceModel;
                    if (item != null)
                        {
                        item.editing = true;
                        addCusAgent addCusAgent = new addCusAgent(item);

                        addCusAgent.ShowDialog();
                        }
                    LoadRefer(ReferrerSearch.Text);
                    }
                else
                    {
                    MessageBox1.ShowI("Please Select Referrer");
                    }
                }
            catch (Exception ex)
                {

                MessageBox1.ShowE(ex.Message);
                }


            }

        /// <summary>
        /// Exports whatever the grid last loaded. Before any load the cast yields null, and the
        /// resulting exception is reported through the catch.
        /// </summary>
        private void Exportreferbtn_Click(object sender, RoutedEventArgs e)
            {

            try
                {
                string rptname = "Referrer List ";
                ObservableCollection<ReferenceModel> cm = new();
                cm = RefferListdt.DataContext as ObservableCollection<ReferenceModel>;

                PelbeVanExcelHelper.ToExcel(rptname, cm.ToDataTablex1());
                }
            catch (Exception ex)
                {

                MessageBox1.ShowE(ex.Message);
                }


            }

        /// <summary>
        /// Prints the same collection the export uses, with an empty sub-heading.
        /// </summary>
        private void printReferbtn_Click(object sender, RoutedEventArgs e)
            {
            try
                {

                string rptname = "Referrer List ";
                ObservableCollection<ReferenceModel> cm = new();
                cm = RefferListdt.DataContext as ObservableCollection<ReferenceModel>;

                PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable(rptname, "", cm.ToDataTablex1());
                }
            catch (Exception ex)
                {
                MessageBox1.ShowE(ex.Message);
                }

            }
        }
    }
