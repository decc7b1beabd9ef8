/*
 * Shows CRM leads in two grids and lets the user assign a lead to a staff member or set its
 * status. The first grid lists leads whose stored editing flag reads 'false', filtered by the
 * search box. The second lists leads that have a leading staff id and an editing flag of 'true'.
 * Loading the page fills both grids and the staff and status combo boxes, whose items carry
 * database ids in their Tag. Assign and status clicks copy the selected row into _leads, refresh
 * it from the leads table by mobile number, set editing to true, write the whole JSON document
 * back and reload both grids, which moves an assigned lead from the first grid to the second.
 */
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace PelbeVan.Pages.Crm
{
    /// <summary>
    /// Interaction logic for vmLeads.xaml
    /// </summary>
    public partial class vmLeads : Page
    {
        /// <summary>
        /// Lead that the Assign and Update Status handlers fill from the database and write back.
        /// Each click starts it from a copy of the selected grid row.
        /// </summary>
        public ZendeRix.Models.LeadsModel _leads = new ZendeRix.Models.LeadsModel();

        public vmLeads(ZendeRix.Models.LeadsModel _leadsx)
        {
            this.InitializeComponent();

            // This runs before the field is reassigned below, so the page binds to the model made
            // by the field initializer, not to the copy of the passed model.
            this.DataContext = _leads;

            // Holds a copy of the passed model, not the caller's instance, until a handler
            // replaces it with the selected row.
            _leads = _leadsx.ShallowCopy();

            
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {

        }


        private async Task loadembloyee()
        {
            // Rebuilds the staff list from scratch on every call, so repeated loads do not stack
            // duplicate entries.
            Assignedto.Items.Clear();

            // A blank first entry leaves the staff choice empty until the user picks one;
            // Button_Click_1 refuses to assign while the combo text is empty.
            Assignedto.Items.Add("");

            bool count = false;
            string sql;
            
                sql = "SELECT `id`,`fname_staff` FROM `staff_register`;";

                await foreach (var x in ZendeRix.cs.PelbeVanDb.MySQLStreamAsync(
                sql,
                r => new ZendeRix.Models.Sealed.StaffRegister()
                {
                    Id = r.GetString("id"),
                    FnameStaff = r.GetString("fname_staff")
                }))
                {
                    count = true;

                    // Each staff member shows its first name, and the staff_register id is kept in
                    // Tag; Button_Click_1 stores that Tag as the lead's LeadingStaff.
                    ComboBoxItem comboBoxItem = new ComboBoxItem();
                    comboBoxItem.Content = x.FnameStaff.ToString();
                    comboBoxItem.Tag = x.Id;
                    Assignedto.Items.Add(comboBoxItem);
                }
            
        }

        public async Task<System.Data.DataTable> load(string sear)
        {
            DataTable dt1 = new DataTable();

            try
            {

                // The passed argument is overwritten: the filter always comes from the search
                // box's current text. For example, typing "ali" adds " and lower(moredetails) like
                // lower('%ali%') ", a case-insensitive match anywhere in the lead's JSON.
                sear = " and lower(moredetails) like lower('%" + ZendeRix.cs.PelbeVanDb.MEs(searchlead.Text ?? "") + "%') ";

                // Lists only leads whose JSON editing value reads as the text 'false'. A missing
                // key becomes '' and is excluded. Dates in the JSON are parsed as dd-mm-yyyy.
                // Source is the name from the pelbevan_pref row whose id the lead stores.
                string sql = " select * from(select staff_register.fname_staff as Staff, STR_TO_DATE(leads.MoreDetails->> '$.Date', '%d-%m-%Y') as 'Date',COALESCE(s.moredetails->> '$.StatusAdd','') as 'StatusName',COALESCE(leads.moredetails->>'$.editing','') as 'edit', c.Name as 'Name', COALESCE(leads.moredetails->>'$.SalesAgent','') as 'Agent' , COALESCE(leads.moredetails->>'$.AssignedTo','') as 'AssignedTo',\r\n                     leads.id as 'idd', COALESCE(leads.moredetails->>'$.Custt','') as 'ID', STR_TO_DATE(leads.moredetails->> '$.InsDate', '%d-%m-%Y') AS 'InsDate',  STR_TO_DATE(leads.moredetails->> '$.RemDate', '%d-%m-%Y') AS 'RemDate', ss.moredetails->>'$.Source' as 'Source',\r\n                    leads.moredetails from leads left outer join customer c on leads.id = c.moredetails->> '$.idx' left join staff_register on leads.moredetails->> '$.LeadingStaff' = staff_register.id left outer join pelbevan_pref s on s.id = leads.moredetails->> '$.Status' left outer join pelbevan_pref ss on ss.id = leads.moredetails->> '$.Source')x where edit = 'false' " + sear + " ";


                ZendeRix.Models.LeadsList leadsList = new ZendeRix.Models.LeadsList();


                // A NULL moredetails or text that fails to parse becomes an empty LeadsModel. A
                // NULL Source name becomes "".
                await foreach (var x in ZendeRix.cs.PelbeVanDb.MySQLStreamAsync(
                sql,
                r => new ZendeRix.Models.Sealed.CrmClasses.LeadsEditResult()
                {
                    idd = r.GetInt32("idd"),
                    Source = r.IsDBNull("Source") ? "" : r.GetString("Source"),
                    moredetails = ZendeRix.cs.ZendeRixHelper.TryDeserialize<ZendeRix.Models.LeadsModel>(r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new ZendeRix.Models.LeadsModel()

                }))
                {

                    // The lead's JSON carries no row id, so idx and idd are both set to the leads
                    // table id. Source is overwritten with the display name from the joined
                    // pelbevan_pref row, replacing the id stored in the JSON.
                    ZendeRix.Models.LeadsModel sales = JsonConvert.DeserializeObject<ZendeRix.Models.LeadsModel>(x.moredetails.ToString());
                    sales.idx = x.idd.ToString();                   
                    sales.Source = x.Source.ToString();
                    sales.idd = x.idd.ToString();
                    leadsList.Data.Add(sales.ShallowCopy());

                }
                // The grid binds to the list of models, so ldleadsgrd.SelectedItem is a
                // LeadsModel, which the click handlers cast to.
                ldleadsgrd.DataContext = leadsList.Data;
                
            }
            catch (Exception ex)
            {
                // On any failure the error is shown and the grid keeps its previous rows.
                PelbeVan.cs.MessageBox1.ShowI(ex.Message, "Error", 2);
                
            }
            

            // The rows go into the grid, so the returned table is always the empty one created
            // above.
            return dt1;
        }

        private async Task<System.Data.DataTable> LoadGrd()
        {
            DataTable dt2 = new DataTable();

            try
            {
                // Only leads whose editing value reads 'true' and whose LeadingStaff is non-empty
                // are listed. A JSON boolean true reads as the text 'true', so the assign and
                // status handlers, which set editing to true, place leads here. Source is wrapped
                // in COALESCE, so it is never NULL in this query.
                string sql = " select * from(select staff_register.fname_staff as Staff, STR_TO_DATE(leads.MoreDetails->> '$.Date', '%d-%m-%Y') as 'Date',COALESCE(s.moredetails->> '$.StatusAdd','') as 'StatusName', c.Name as 'Name', COALESCE(leads.moredetails->>'$.editing','') as 'edit', COALESCE(ss.moredetails->>'$.Source','') as 'Source',\r\n                    COALESCE(leads.`moredetails`->> '$.Status','') AS 'Status', leads.id as 'idd', COALESCE(leads.moredetails->>'$.Custt','') as 'ID', STR_TO_DATE(leads.moredetails->> '$.InsDate', '%d-%m-%Y') AS 'InsDate',  STR_TO_DATE(leads.moredetails->> '$.RemDate', '%d-%m-%Y') AS 'RemDate', COALESCE(leads.moredetails->>'$.LeadingStaff','') as 'LeadStaff', COALESCE(leads.moredetails->>'$.Mobile','') as 'Mobile',\r\n                    leads.moredetails from leads left outer join customer c on leads.id = c.moredetails->> '$.idx' left outer join staff_register on leads.moredetails->> '$.LeadingStaff' = staff_register.id left outer join pelbevan_pref s on s.id = leads.moredetails->> '$.Status' left outer join pelbevan_pref ss on ss.id = leads.moredetails->> '$.Source')x where LeadStaff != '' and edit = 'true' ";


                ZendeRix.Models.LeadsList leadsList = new ZendeRix.Models.LeadsList();


                // Source can be read without a NULL check because the query already turns a
                // missing name into "".
                await foreach (var x in ZendeRix.cs.PelbeVanDb.MySQLStreamAsync(
                sql,
                r => new ZendeRix.Models.Sealed.CrmClasses.LeadsEditResult()
                {
                    idd = r.GetInt32("idd"),
                    Source = r.GetString("Source"),
                    moredetails = ZendeRix.cs.ZendeRixHelper.TryDeserialize<ZendeRix.Models.LeadsModel>(r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new ZendeRix.Models.LeadsModel()

                }))
                {

                    // As in load, idx and idd take the table id and Source takes the display name,
                    // not the stored id.
                    ZendeRix.Models.LeadsModel sales = JsonConvert.DeserializeObject<ZendeRix.Models.LeadsModel>(x.moredetails.ToString());
                    sales.idx = x.idd.ToString();
                    sales.idd = x.idd.ToString();
                    sales.Source = x.Source.ToString();
                    leadsList.Data.Add(sales.ShallowCopy());

                }
                if (dt2 != null)
                {
                    ldleadsgrd2.DataContext = leadsList.Data;
                }


            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowI(ex.Message, "Error", 2);

            }
            return dt2;
        }


        private void Grid_Loaded_4(object sender, System.Windows.RoutedEventArgs e)
        {
            // The four loaders start one after another without being awaited. Each runs on the UI
            // thread up to its first await, then they continue interleaved as their query results
            // arrive.
            load(searchlead.Text);
            loadembloyee();
            LoadGrd();
            LoadStatus();
        }

        private async void btnFindDups_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The dialog is modal, so the first grid is reloaded only after it closes, picking up
            // any merges or deletions it made.
            var dialog = new PelbeVan.CRM.FindDuplicatesDialog();
            dialog.ShowDialog();
            await load(searchlead.Text);
        }

        private async void btnSyncMeta_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Disabling the button and showing a wait cursor prevents a second sync from
                // starting while one is running.
                btnSyncMeta.IsEnabled = false;
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                // ConfigureAwait(true) resumes on the UI thread, which the message boxes and
                // button changes after this line require.
                var result = await ZendeRix.cs.MetaLeadAdsHelper.SyncAsync().ConfigureAwait(true);
                if (result.Success)
                    PelbeVan.cs.MessageBox1.ShowI("Meta sync complete: " + result.Message, "Meta Lead Ads", 2);
                else
                    PelbeVan.cs.MessageBox1.ShowE("Meta sync issue: " + result.Message, "Meta Lead Ads", 2);
                // The first grid is reloaded only when the sync inserted at least one lead.
                if (result.Inserted > 0)
                    await load(searchlead.Text);
            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowE("Meta sync failed: " + ex.Message, "Meta Lead Ads", 2);
            }
            finally
            {
                // Runs on success, on reported failure and on exception, so the cursor and button
                // are always restored.
                System.Windows.Input.Mouse.OverrideCursor = null;
                btnSyncMeta.IsEnabled = true;
            }
        }

        private void ldleadsgrd_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ldleadsgrd.SelectedItem != null)
            {
                // The window receives the grid's own row object, not a copy.
                PelbeVan.CRM.LeadsWindow _NewLeads = new PelbeVan.CRM.LeadsWindow(ldleadsgrd.SelectedItem as ZendeRix.Models.LeadsModel);
                _NewLeads.ShowDialog();             

                // Reloads the first grid after the modal window closes so any edits show.
                load(searchlead.Text);
            }
            else
            {
                PelbeVan.cs.MessageBox1.ShowE("Please select item", "", 2);
            }
        }

        private void newlead_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A blank model opens the window for entering a new lead. The first grid reloads once
            // the window closes.
            PelbeVan.CRM.LeadsWindow _NewLeads = new PelbeVan.CRM.LeadsWindow(new ZendeRix.Models.LeadsModel() );
            _NewLeads.ShowDialog();

            load(searchlead.Text);
        }

        private async Task LoadStatus()
        {
            Status.Items.Clear();

            Status.Items.Add("");

            bool count = false;

            string sql;
            
            

                // The -> operator returns the JSON value with its quotes, and the substring
                // removes the first and last characters. For example, "Hot" stored as "\"Hot\""
                // (length 5) becomes substring from 2 for 3 characters, giving Hot. Statuses whose
                // text is empty are left out.
                sql = "SELECT  id,substring(moredetails->'$.StatusAdd',2, length(moredetails->'$.StatusAdd')-2) as 'statusAdd' FROM `pelbevan_pref` where mode = 'LeadStatus' and substring(moredetails->'$.StatusAdd',2, length(moredetails->'$.StatusAdd')-2) != ''";

                await foreach (var x in ZendeRix.cs.PelbeVanDb.MySQLStreamAsync(
                sql,
                r => new ZendeRix.Models.Sealed.CrmClasses.LeadStatusResult()
                {
                    id = r.GetInt32("id"),
                    statusAdd = r.GetString("statusAdd")
                }))
                {
                    count = true;

                    ComboBoxItem comboBoxItem = new ComboBoxItem();
                    comboBoxItem.Content = x.statusAdd.ToString();
                    // Tag holds the pelbevan_pref id. addstatus_Click saves this id as the lead's
                    // Status, and load joins on it to show the status name.
                    comboBoxItem.Tag = x.id;
                    Status.Items.Add(comboBoxItem);
                }
            
            // With no status rows there is nothing to preselect.
            if (!count)
            {
                return;
            }

            // The selection is restored from _leads, so it follows whichever lead an earlier
            // handler last copied into the field.
            if (!string.IsNullOrEmpty(_leads.Status))
            {
                Status.SelectedValue = _leads.Status;
            }
        }

        private async void Button_Click_1(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The check reads the combo's text, so the blank first entry counts as no choice.
                if (string.IsNullOrEmpty(Assignedto.Text))
                {
                    PelbeVan.cs.MessageBox1.ShowN("Please select staff name", "", 2);
                    return;
                }

                if (ldleadsgrd.SelectedItem != null)
                {
                    // The mobile number is the key for both the lookup and the UPDATE below, so
                    // every leads row sharing this number is read and rewritten.
                    string ID = ((ZendeRix.Models.LeadsModel)ldleadsgrd.SelectedItem).Mobile;
                    // Starting from a copy keeps the grid's row object unchanged if the lookup or
                    // save fails.
                    _leads = ((ZendeRix.Models.LeadsModel)ldleadsgrd.SelectedItem).ShallowCopy();

                    bool count = false;

                    string sql;
                   
                        sql = "select moredetails->>'$.Mobile' as 'Mobile', moredetails->>'$.FullName' as 'FullName', moredetails->>'$.Address' as 'Address', moredetails->>'$.CompanyName' as 'CompanyName', moredetails->>'$.Source' as 'Source', moredetails->>'$.SalesAgent' as 'SalesAgent' from leads where moredetails->>'$.Mobile' = '" + ZendeRix.cs.PelbeVanDb.MEs(ID ?? "") + "'";

                        await foreach (var x in ZendeRix.cs.PelbeVanDb.MySQLStreamAsync(
                         sql,
                         r => new ZendeRix.Models.Sealed.CrmClasses.LeadMobileResult()
                         {
                             Mobile = r.GetString("Mobile"),
                             FullName = r.GetString("FullName"),
                             Address = r.IsDBNull("Address") ? "" : r.GetString("Address"),
                             CompanyName = r.IsDBNull("CompanyName") ? "" : r.GetString("CompanyName"),
                             Source = r.GetString("Source"),
                             SalesAgent = r.IsDBNull("SalesAgent") ? "" : r.GetString("SalesAgent")
                         }))
                        {
                            // If several rows share the mobile number, each pass overwrites the
                            // same fields, so the last row read wins.
                            count = true;

                            _leads.Mobile = x.Mobile.ToString();
                            _leads.FullName = x.FullName.ToString();
                            _leads.Address = x.Address.ToString();
                            _leads.CompanyName = x.CompanyName.ToString();
                            _leads.Source = x.Source.ToString();
                            _leads.SalesAgent = x.SalesAgent.ToString();
                            // LeadingStaff takes the staff_register id from the chosen item's Tag.
                            // Setting editing to true is what makes LoadGrd list this lead and
                            // load leave it out.
                            _leads.LeadingStaff = (Assignedto.SelectedItem as ComboBoxItem)?.Tag?.ToString();
                            _leads.editing = true;

                        }
                    

                    // No row with this mobile number means nothing is saved and the grids are left
                    // as they are.
                    if (!count)
                    {
                        return;
                    }

                    this.DataContext = _leads;

                    // Replaces the whole moredetails document. Fields that _leads does not refresh
                    // above keep the values of the selected grid row.
                    string data = Newtonsoft.Json.JsonConvert.SerializeObject(_leads, ZendeRix.cs.ZendeRixHelper.JsonSettings);

                    // Every row whose JSON Mobile matches receives the same document.
                    await ZendeRix.cs.PelbeVanDb.MySQLWorkAsync(
                        "UPDATE leads SET moredetails = '" + ZendeRix.cs.PelbeVanDb.MEs(data) + "' WHERE moredetails->>'$.Mobile' = '" + ZendeRix.cs.PelbeVanDb.MEs(ID ?? "") + "'",
                        "",
                        "");

                    // Reloading both grids moves the lead from the first grid to the second and
                    // clears the staff choice for the next assignment.
                    LoadGrd();
                    load(searchlead.Text);
                    Assignedto.Text = "";
                }
                else
                {
                    PelbeVan.cs.MessageBox1.ShowN("Please select lead", "", 2);
                }
            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowMD(ex.Message, "Error", ZendeRix.Constants.MessageBoxButton.OK,
                    ZendeRix.Constants.MessageBoxImage.Warning);
            }
        }

        private void searchlead_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The first grid is requeried on every keystroke, with the filter built inside load
            // from the box's text.
            load(searchlead.Text);
        }

        private void Button_Click_2(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The status editor opens with a blank model. The status list is rebuilt after it
                // closes so new statuses can be picked.
                PelbeVan.CRM.LeadStatusAdd _LeadStatusAdd = new PelbeVan.CRM.LeadStatusAdd(new ZendeRix.Models.LeadsModel());
                _LeadStatusAdd.ShowDialog();

                LoadStatus();
            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowMD(ex.Message, "Error", ZendeRix.Constants.MessageBoxButton.OK,
                    ZendeRix.Constants.MessageBoxImage.Warning);
            }
        }

        private void ldleadsgrd2_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ldleadsgrd2.SelectedItem != null)
            {
                // The editing flag is set on the grid's own row object before the window opens, so
                // the window receives an already-flagged lead. The second grid reloads after it
                // closes.
                ZendeRix.Models.LeadsModel _LeadsEdit = ldleadsgrd2.SelectedItem as ZendeRix.Models.LeadsModel;
                _LeadsEdit.editing = true;
                PelbeVan.CRM.LeadsWindow _NewLeads = new PelbeVan.CRM.LeadsWindow(_LeadsEdit);
                _NewLeads.ShowDialog();

                LoadGrd();
            }
        }

        private void btnsearch_Click(object sender, System.Windows.RoutedEventArgs e)
        {

        }

        private void Status_DropDownClosed(object sender, System.EventArgs e)
        {

        }

        private async void addstatus_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
            if (ldleadsgrd2.SelectedItem != null)
            {
                // Blocks the update while no status is chosen in the combo box.
                if (Status.SelectedValue != null)
                {
                    string ID = ((ZendeRix.Models.LeadsModel)ldleadsgrd2.SelectedItem).Mobile;
                    // As in Button_Click_1, the selected row is copied and then refreshed from the
                    // table by mobile number before saving.
                    _leads = ((ZendeRix.Models.LeadsModel)ldleadsgrd2.SelectedItem).ShallowCopy();

                    bool count = false;

                    string sql;
                   
                        sql = "select moredetails->>'$.Mobile' as 'Mobile', moredetails->>'$.FullName' as 'FullName', moredetails->>'$.Address' as 'Address', moredetails->>'$.CompanyName' as 'CompanyName', moredetails->>'$.Source' as 'Source', moredetails->>'$.SalesAgent' as 'SalesAgent',moredetails->>'$.AssignedTo' as 'AssignedTo' from leads where moredetails->>'$.Mobile' = '" + ZendeRix.cs.PelbeVanDb.MEs(ID ?? "") + "'";

                        // This projection does not read SalesAgent, so _leads.SalesAgent keeps the
                        // selected row's value when saved.
                        await foreach (var x in ZendeRix.cs.PelbeVanDb.MySQLStreamAsync(
                         sql,
                         r => new ZendeRix.Models.Sealed.CrmClasses.LeadMobileResult()
                         {
                             Mobile = r.GetString("Mobile"),
                             FullName = r.GetString("FullName"),
                             Address = r.IsDBNull("Address") ? "" : r.GetString("Address"),
                             CompanyName = r.IsDBNull("CompanyName") ? "" : r.GetString("CompanyName"),
                             Source = r.GetString("Source")
                         }))
                        {
                            count = true;

                            _leads.Mobile = x.Mobile.ToString();
                            _leads.FullName = x.FullName.ToString();
                            _leads.Address = x.Address.ToString();
                            _leads.CompanyName = x.CompanyName.ToString();
                            _leads.Source = x.Source.ToString();
                            // Status stores the pelbevan_pref id from the chosen item's Tag, not
                            // its display text.
                            _leads.Status = (Status.SelectedItem as ComboBoxItem)?.Tag?.ToString();
                            _leads.editing = true;

                        }
                    

                    // No matching row means no update is sent.
                    if (!count)
                    {
                        return;
                    }

                    this.DataContext = _leads;

                    string data = Newtonsoft.Json.JsonConvert.SerializeObject(_leads, ZendeRix.cs.ZendeRixHelper.JsonSettings);

                    // The whole document is replaced for every row with this mobile number, and
                    // both grids are then reloaded.
                    await ZendeRix.cs.PelbeVanDb.MySQLWorkAsync(
                        "UPDATE leads SET moredetails = '" + ZendeRix.cs.PelbeVanDb.MEs(data) + "' WHERE moredetails->>'$.Mobile' = '" + ZendeRix.cs.PelbeVanDb.MEs(ID ?? "") + "'",
                        "",
                        "");

                    LoadGrd();
                    load(searchlead.Text);
                    Assignedto.Text = "";
                }
                else
                {
                    PelbeVan.cs.MessageBox1.ShowN("Please select Status", "", 2);
                    return;
                }
            }
            else
            {
                PelbeVan.cs.MessageBox1.ShowN("Please select lead", "", 2);
            }
            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowMD(ex.Message, "Error", ZendeRix.Constants.MessageBoxButton.OK,
                    ZendeRix.Constants.MessageBoxImage.Warning);
            }
        }
    }
}
