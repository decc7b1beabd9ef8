/*
 * A page that shows one lead's profile through a LeadsReportVM set to profile mode. It loads a
 * lead in two ways: from a lead passed to the constructor, or from the item picked in the Cuslis
 * search list. Both paths fill ReportSearch with the lead's mobile number and a date range ending
 * now. They then await LeadingSearch, put the lead's name in Searchlead, close the profile popup
 * and only then assign the view model as DataContext. The parameterless constructor binds the view
 * model at once and calls Initialize instead of running a search.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows;
using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Crm;


namespace PelbeVan.Pages.Crm
{
    /// <summary>
    /// Interaction logic for vmLeadsProfile2.xaml
    /// </summary>
    public partial class vmLeadsProfile2 : Page
    {
        LeadsReportVM VM = new LeadsReportVM();

        int upPressesAtTop = 0;

        /// <summary>
        /// LoadLead is started without await, so the constructor returns while the search may still
        /// be running. In this path the page gets its DataContext only when LoadLead reaches its
        /// final assignment.
        /// </summary>
        public vmLeadsProfile2(LeadsModel leads)
        {
            InitializeComponent();
            VM.IsProfileMode = true;

            if (leads != null)
            {
                VM.Leadsx = leads.ShallowCopy();
            }


            LoadLead(VM.Leadsx);


        }

        public vmLeadsProfile2()
        {
            InitializeComponent();
            VM.IsProfileMode = true;

            this.DataContext = VM;

            VM.Initialize();



        }

        public async Task LoadLead(LeadsModel leads)
        {
            if (leads != null)
            {



                // The search range runs from the lead's own Date up to the current time.
                VM.Leadsx = leads.ShallowCopy();

                VM.ReportSearch.Mobile = leads.Mobile;
                VM.ReportSearch.DateFrm = leads.Date;
                VM.ReportSearch.DateTo = DateTime.Now;

                await VM.LeadingSearch();

                VM.Searchlead = leads.FullName;
                VM.LeadsProfilePopup = false;

                // DataContext is assigned after the search has finished, so bindings first read
                // the view model with its results already filled.
                this.DataContext = VM;





            }
        }


        public async Task LoadLeadItem()
        {
            if (VM.LeadSearchselected != null)
            {
                VM.ReportSearch.Mobile = VM.LeadSearchselected.Mobile;
                // Unlike LoadLead, this search always covers the last six months up to now,
                // whatever date the selected lead carries.
                VM.ReportSearch.DateFrm = DateTime.Now.AddMonths(-6);
                VM.ReportSearch.DateTo = DateTime.Now;

                await VM.LeadingSearch();

                VM.Searchlead = VM.LeadSearchselected.FullName;
                VM.LeadsProfilePopup = false;

                this.DataContext = VM;





            }
        }



        /// <summary>
        /// Enter loads the lead currently selected in Cuslis. LoadLeadItem does nothing when there
        /// is no selection.
        /// </summary>
        private async void Cuslis_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                await LoadLeadItem();

            }

            // upPressesAtTop counts Up presses while the first item is selected. On every second press focus
            // returns to the list and the count resets.
            if (e.Key == System.Windows.Input.Key.Up)
            {
                if (Cuslis.SelectedIndex == 0)
                {
                    upPressesAtTop++;

                    if (upPressesAtTop == 2)
                    {
                        this.Cuslis.Focus();
                        upPressesAtTop = 0;

                    }
                }
            }
        }
    }


}
