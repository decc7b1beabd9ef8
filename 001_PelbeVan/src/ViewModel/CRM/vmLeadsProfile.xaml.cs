/*
 * Shows one lead's profile and a timeline of lead records that share its mobile number within a
 * chosen date range. On load both date pickers are set to today, the lead whose id was passed to
 * the constructor is fetched if one was given, and the search list is filled. Typing in the search
 * box filters the cached lead list in CrmStatic and opens a popup, and picking an entry makes it
 * the current lead and reloads the timeline. The field _leads is the shared state: it is the
 * control's DataContext, its Mobile filters the timeline query, and the timeline grid's rows feed
 * the print and Excel exports.
 */
using MaterialDesignThemes.Wpf;
using PelbeVan.CRM;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Key = System.Windows.Input.Key;
using MessageBox = System.Windows.MessageBox;

namespace PelbeVan.ViewModel.CRM
{
    /// <summary>
    /// Interaction logic for vmLeadsProfile.xaml
    /// </summary>
    public partial class vmLeadsProfile : UserControl
    {
        /// <summary>
        /// Bound as the search list source in custSearchListLoadAll, and replaced by the timeline
        /// grid's collection when printing or exporting.
        /// </summary>
        private ObservableCollection<LeadsModel> leads = new ObservableCollection<LeadsModel>();
        /// <summary>
        /// The lead currently shown; loadleadpro reads its Mobile to select timeline rows.
        /// </summary>
        private LeadsModel _leads = new LeadsModel();

        /// <summary>
        /// Id given to the constructor; the Loaded handler fetches that lead only when this is
        /// non-empty.
        /// </summary>
        private string _idx = "";
        public vmLeadsProfile(string id)
        {
            InitializeComponent();
            _idx = id;
        }
        /// <summary>
        /// Doubles backslashes and single quotes so the value can sit inside a quoted MySQL
        /// literal, with null treated as empty; for example a\b'c becomes a\\b''c.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("'", "''");
        }
        private void profilesearch_Click(object sender, RoutedEventArgs e)
        {
            // SelectedDate.Value throws when a picker has no date; the Loaded handler sets both
            // pickers to today before any search.
            string datef = datefrm.SelectedDate.Value.ToString("yyyy-MM-dd");
            string to = dateto.SelectedDate.Value.ToString("yyyy-MM-dd");
            loadleadpro(datef, to);
        }
        public DataTable loadleadpro(string daterm, string dateto)
        {
            DataTable dt = new DataTable();
            try
            {
                // Both bounds are yyyy-MM-dd strings and BETWEEN includes both ends, so a
                // single-day range such as 2024-01-05 to 2024-01-05 still matches that day.
                string date = " (`Date` between '" + daterm + "' and '" + dateto + "') ";
              
                // The inner query pulls Date and Mobile out of the moredetails JSON only when it
                // is valid, giving null otherwise so such rows never pass the outer WHERE; the
                // outer level exists so the aliases can be filtered on.
                dt = ZendeRix.cs.PelbeVanDb.MySQLSelectAda("  SELECT * FROM( SELECT *,\r\n\t\t(case when json_valid(moredetails) then moredetails->>'$.Date' else null end) as 'Date',\r\n        (CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.Mobile' ELSE NULL END) AS Mobile from leads)x\r\n    WHERE " + date + " and `Mobile` = '" + SqlEscape(_leads.Mobile) + "';","");
                // A null result returns straight away without rebinding the grid, so the previous
                // timeline rows stay visible.
                if (dt == null)
                {
                    return dt;
                }
                else
                {
                    LeadsList llist = new LeadsList();
                    if (dt.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            
                            // Each row's JSON is deserialized into a LeadsModel, and a shallow
                            // copy of it is what the grid holds.
                            LeadsModel temp = Newtonsoft.Json.JsonConvert.DeserializeObject<LeadsModel>(dr["moredetails"].ToString());
                            llist.Data.Add(temp.ShallowCopy());
                         }
                    }
                    // The grid is bound to a fresh list on every successful query, so an empty
                    // result clears the old rows.
                    grdTimeLine.DataContext = llist.Data;
                
                }

            }
            catch (Exception ex)
            {
                // Errors are shown to the user and dt is returned as it stood when the exception
                // occurred.
                MessageBox1.ShowN(ex.Message, "Error");
            }
            return dt;
        }
        /// <summary>
        /// Fetches one lead by id, joining staff_register on the LeadingStaff id stored in its JSON
        /// to get the staff first name, then makes that lead current and refreshes the timeline.
        /// </summary>
        public async void LoadLeadsTimeLine(string id)
        {
            try
            {
                string custo = "";
                // A null or empty id is queried as an empty string.
                if(!string.IsNullOrEmpty(id))
                {
                    custo = id;

                }
                DataTable dt = await ZendeRix.cs.PelbeVanDb.MySQLSelectAda("select l.moredetails, (case when json_valid(l.moredetails) then l.moredetails->>'$.Date' else null end) as 'Date', (case when json_valid(l.moredetails) then l.moredetails->>'$.InsDate' else null end) as 'InsDate',\r\ns.fname_staff as 'LeadingStaff' FROM leads l left outer join staff_register s on s.id = (case when json_valid(l.moredetails) then l.moredetails->>'$.LeadingStaff' else null end) where l.id = '"+SqlEscape(custo)+"'", true);
                if (dt == null)
                {
                    return;
                }
               else if (dt.Rows.Count == 0)
                {
                    return;
                }
                else
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // When the JSON is invalid, the previous _leads object is kept and only
                        // its Staff and Date are overwritten below.
                        if(ZendeRix.cs.ZendeRixHelper.IsValidJson(dr["moredetails"].ToString()))
                        {
                            _leads = Newtonsoft.Json.JsonConvert.DeserializeObject<LeadsModel>(dr["moredetails"].ToString());

                        }
                        _leads.Staff = dr["LeadingStaff"].ToString();
                        // DateTime.Parse throws on an empty Date, which the catch below reports as
                        // a message.
                        _leads.Date = DateTime.Parse(dr["Date"].ToString());

                        // DataContext is reset for each row, so with several rows the last one is
                        // shown.
                        this.DataContext = _leads;
                    }
                    // The timeline depends on _leads.Mobile, which has just changed, so it is
                    // reloaded when both dates are set.
                    if (datefrm.SelectedDate.HasValue && dateto.SelectedDate.HasValue)
                        loadleadpro(datefrm.SelectedDate.Value.ToString("yyyy-MM-dd"), dateto.SelectedDate.Value.ToString("yyyy-MM-dd"));
                    LeadsProfilePopup.IsOpen = false;

                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "");
            }
        }
        //Leads Search
        private void searchcus_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextCust(searchcus.Text);
        }
        private void TextCust(string idd)
        {
            try
            {
                idd = PelbeVanDb.MEs(idd);
                // With an empty cache nothing is filtered and the popup keeps its current state.
                if (CrmStatic._leadList.leadList.Count > 0)  //name, company, mobile or address
                {
                    // Case-insensitive substring match on four fields; empty search text matches
                    // every entry.
                    List<LeadsSearchModel> l = CrmStatic._leadList.leadList.Where(s => s.FullName.Contains(idd, StringComparison.OrdinalIgnoreCase) || s.CompanyName.Contains(idd, StringComparison.OrdinalIgnoreCase) || s.Mobile.Contains(idd, StringComparison.OrdinalIgnoreCase) || s.Address.Contains(idd, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (l != null && l.Count != 0)
                        LeadsProfilePopup.IsOpen = true;
                    else LeadsProfilePopup.IsOpen = false;
                    Cuslis.DataContext = l;
                }
            }
            catch (Exception e)
            {
                MessageBox1.ShowE(e.Message, "");
            }
        }
        //Profile
        private void Cuslis_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // When the selected item is not a LeadsModel, _leads stays unchanged and the timeline
            // is reloaded for the current lead.
            LeadsModel leadser = Cuslis.SelectedItem as LeadsModel;
            if (leadser != null)
                _leads = leadser.ShallowCopy();
            loadleadpro(datefrm.SelectedDate.Value.ToString("yyyy-MM-dd"), dateto.SelectedDate.Value.ToString("yyyy-MM-dd"));
            this.DataContext = _leads;
            if (leadser != null)
                searchcus.Text = leadser.FullName;
            LeadsProfilePopup.IsOpen = false;
        }
        private void custSearchListLoadAll()
        {
            // Refreshes the shared cached lead list that TextCust searches.
            PelbevanCRMHelper2.LoadLeadList();
           
            Cuslis.DataContext = leads;
        }
        private void Cuslis_GotFocus(object sender, RoutedEventArgs e)
        {
            LeadsProfilePopup.IsOpen = true;
        }
        private void searchcus_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Enter moves focus to the next control instead of reaching the text box, and is
                // marked handled.
                if (e.Key == Key.Enter) { var _ = new TraversalRequest(FocusNavigationDirection.Next); var uiElement1 = Keyboard.FocusedElement as UIElement; if (uiElement1 != null) { uiElement1.MoveFocus(_); } e.Handled = true; }
            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowMD(ex.Message, "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false);
            }
        }
        private void searchcus_KeyUp(object sender, KeyEventArgs e)
        {
            // Down arrow moves from the search box into the list and selects its first entry.
            if (e.Key == Key.Down) { Cuslis.Focus(); Cuslis.SelectedIndex = 0; }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Both pickers are set before the first load, so later reads of SelectedDate.Value
            // have a date.
            dateto.SelectedDate = datefrm.SelectedDate =DateTime.Today;
            loadleadpro(datefrm.SelectedDate.Value.ToString("yyyy-MM-dd"), dateto.SelectedDate.Value.ToString("yyyy-MM-dd"));
            if(!string.IsNullOrEmpty(_idx))
            {
                // LoadLeadsTimeLine is async void and not awaited, so this handler does not wait
                // for the lookup; when the lookup completes it sets DataContext again.
                LoadLeadsTimeLine(_idx);
            }
            custSearchListLoadAll();
            this.DataContext = _leads;
        }

        private void Cuslis_KeyUp(object sender, KeyEventArgs e)
        {
            LeadsModel leadser = Cuslis.SelectedItem as LeadsModel;
            // Enter on a selected entry does the same as a mouse click: copy it, reload the
            // timeline, rebind and close the popup.
            if (e.Key == Key.Enter && Cuslis.SelectedItem != null)
            {
                _leads = leadser.ShallowCopy();
                loadleadpro(datefrm.SelectedDate.Value.ToString("yyyy-MM-dd"), dateto.SelectedDate.Value.ToString("yyyy-MM-dd"));
                this.DataContext = _leads;
                searchcus.Text = leadser.FullName;
                LeadsProfilePopup.IsOpen = false;
            }
            // Counts Up presses while the first entry is selected; the second one focuses the list
            // and resets the count.
            if (e.Key == Key.Up)
                if (Cuslis.SelectedIndex == 0)
                {
                    upPressesAtTop++;
                    if (upPressesAtTop == 2)
                    {
                        Cuslis.Focus();
                        upPressesAtTop = 0;
                    }
                }
        }
        /// <summary>
        /// Up presses counted at the top of the list; reset to zero after reaching two.
        /// </summary>
        int upPressesAtTop;


        private void grdTimeLine_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (grdTimeLine.SelectedItem != null)
                {
                    // Opens the selected timeline record modally; an item that is not a LeadsModel
                    // shows a message instead.
                    LeadsModel leads = grdTimeLine.SelectedItem as LeadsModel;
                    if (leads != null)
                    {
                        new LeadsWindow(leads).ShowDialog();
                    }
                    else
                    {
                        PelbeVan.cs.MessageBox1.ShowS("No record fount", "");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "Error");
            }
        }

        private void printprof_Click(object sender, RoutedEventArgs e)
        {
            string hd = "Leads Report " + datefrm.SelectedDate.Value.ToString("dd/MM/yyyy") +" to "+ dateto.SelectedDate.Value.ToString("dd/MM/yyyy");
            // Takes the grid's bound collection, converts it to a DataTable and prints it under a
            // header showing the date range in dd/MM/yyyy form.
            leads = grdTimeLine.DataContext as ObservableCollection<LeadsModel>;
            DataTable dt = PelbeVanHelper.ToDataTablex1(leads);
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("Leads Report",hd,dt);
        }

        private void exlprof_Click(object sender, RoutedEventArgs e)
        {
            // Same source and header as printing, but written to Excel.
            leads = grdTimeLine.DataContext as ObservableCollection<LeadsModel>;
            string hd = "Leads Report " + datefrm.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + dateto.SelectedDate.Value.ToString("dd/MM/yyyy");
            DataTable dt = PelbeVanHelper.ToDataTablex1(leads);
            PelbeVanExcelHelper.ToExcel(hd, dt, "");
        }

        private void newlead_Click(object sender, RoutedEventArgs e)
        {
            // Opens a non-modal editor for a blank lead owned by the main window, then sets its
            // four date pickers to the current time after it is shown.
            LeadsWindow leadswind = new LeadsWindow(new LeadsModel()){Owner = PelbeVan.cs.PelbeVanMainHelper._main};
            leadswind.Show();
            leadswind.Date.SelectedDate = DateTime.Now;
            leadswind.RemDate.SelectedDate = DateTime.Now;
            leadswind.InsDate.SelectedDate = DateTime.Now;
            leadswind.InsDate_Copy.SelectedDate = DateTime.Now;
        }

        private void searchcus_GotFocus(object sender, RoutedEventArgs e)
        {

        }
    }
}
