/*
 * Creates or edits a referrer (agent) record held in ReferenceValue. The constructor works on a
 * copy of the passed record and starts LoadInitialize without awaiting it: a new record gets an id
 * from the AccNo voucher numbering, while an edited one has its mobile copied into
 * SearchMobileNumber. Each change of the mobile number on a new record checks the cached reference
 * list and, if the number exists and the user agrees, switches the form to edit that record.
 * SaveCustomerAgent validates, serialises ReferenceValue into the agent table's moredetails column
 * by insert or update, and its result decides whether the save commands close the window.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;

namespace ZendeRix.VM.Crm
{
    public partial class NewCustomerAgentVM : ObservableObject
    {
        /// <summary>
        /// Backed by a hand-written property because setting it must also start the
        /// duplicate-number lookup.
        /// </summary>
        private string _searchMobileNumber = string.Empty;

        /// <summary>
        /// Guards OnChangeAgentMobile so a second lookup does not start while one is still waiting
        /// on the confirmation dialog.
        /// </summary>
        [ObservableProperty]
        private bool _isMobNumberChanging;
        [ObservableProperty]
        private AgentModel.ReferenceModel _referenceValue = new AgentModel.ReferenceModel();
        public NewCustomerAgentVM(AgentModel.ReferenceModel ReferenceModelX)
        {
            // A null argument gives a new empty record; otherwise a ShallowCopy is edited instead
            // of the caller's instance.
            ReferenceValue = ReferenceModelX != null ? ReferenceModelX.ShallowCopy() : new AgentModel.ReferenceModel();
            LoadInitialize();
        }
        private async Task LoadInitialize()
        {
            if (!ReferenceValue.editing)
            {
                string InvoiceNumber = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.AccNo, true);
                // The same formatted number becomes both Idd and idx of the new record.
                ReferenceValue.Idd = ReferenceValue.idx = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.AccNo, InvoiceNumber);
            }
            else
            {
                // Setting this starts OnChangeAgentMobile, which does nothing here because the
                // record is already in editing mode.
                SearchMobileNumber = ReferenceValue.Mob;
            }
            ReferenceValue.ListCountry();
        }
        public IAsyncCommand KeyHandledSaveCommand =>
            new RelayCommandAsync(async e =>
            {
                if (await SaveCustomerAgent())
                {
                    WindowCloseFn?.Invoke();
                }

            }
            );
        /// <summary>
        /// Refreshes the reference and country lists and asks the view to focus the mobile field
        /// through AgentMobileFocus.
        /// </summary>
        public void initialize()
        {

            CrmStatic._referrenceList.LoadReferenceList();
            ReferenceValue.ListCountry();
            AgentMobileFocus?.Invoke();
        }
        [JsonIgnore]

        public IAsyncCommand SaveReffBtn => new RelayCommandAsync(SaveRefFn);
        [JsonIgnore]

        public Action AgentMobileFocus { get; set; }

        [JsonIgnore]

        public Action WindowCloseFn { get; set; }

        public async Task SaveRefFn(object obj)
        {
            if (await SaveCustomerAgent())
                WindowCloseFn?.Invoke();
        }
        /// <summary>
        /// Returns true only when validation passes and the database call reports success;
        /// validation failures and exceptions show a message and return false.
        /// </summary>
        public async Task<bool> SaveCustomerAgent()
        {
            try
            {
                if (string.IsNullOrEmpty(SearchMobileNumber))
                {
                    MessageBox2.GetService().Alert("Add Mobile Number", "", MessageType.Notification);
                    return false;
                }
                if (string.IsNullOrEmpty(ReferenceValue.Name))
                {
                    MessageBox2.GetService().Alert("Add AgentName Name", "", MessageType.Notification);
                    return false;
                }
                // A positive opening balance marked "cr" is stored as negative, e.g. 500 becomes
                // -500; any other Credit value or a balance of zero or less is left as it is.
                if (!string.IsNullOrEmpty(ReferenceValue.Credit))
                {
                    if (ReferenceValue.OpBalance > 0 && ReferenceValue.Credit == "cr")
                        ReferenceValue.OpBalance = ReferenceValue.OpBalance * -1;
                }
                // The mobile from the search box is copied in before serialising, so the stored
                // JSON carries what the user typed.
                ReferenceValue.Mob = SearchMobileNumber;
                string SerialisedValue = MySqlConnector.MySqlHelper.EscapeString(JsonConvert.SerializeObject(ReferenceValue, ZendeRixHelper.JsonSettings));
                string query = string.Empty;
                string QueryAli = string.Empty;
                if (!ReferenceValue.editing)
                {
                    query = @"INSERT INTO agent (moredetails) VALUES('" + SerialisedValue + "')";
                    QueryAli = "Referer Details Added";
                    SettingsModel._PelbevanSet.lastcus = ReferenceValue.idx;
                }
                else
                {

                    // The update finds the row by the idx inside the stored JSON, not by a table
                    // column.
                    query = $@"UPDATE `agent` SET `moredetails` = '{SerialisedValue}' WHERE `moredetails`->>'$.idx' = '{MySqlConnector.MySqlHelper.EscapeString(ReferenceValue.idx ?? "")}' ";
                    QueryAli = "Referer Details Updated";
                    SettingsModel._PelbevanSet.lastcus = ReferenceValue.idx;
                }
                // lastcus is set in both branches and again here on success, so after a failed
                // call it already holds this record's idx.
                if (await PelbeVanDb.MySQLWorkAsync(query, QueryAli))
                {
                    SettingsModel._PelbevanSet.lastcus = ReferenceValue.idx;
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
                return false;
            }

        }
        public string SearchMobileNumber
        {
            get => _searchMobileNumber;
            set
            {
                // OnChangeAgentMobile is started without awaiting and runs on every set, even when
                // the value is unchanged.
                SetProperty(ref _searchMobileNumber, value);
                OnChangeAgentMobile();
            }
        }
        /// <summary>
        /// Runs only for new records with a non-empty number.
        /// </summary>
        private async Task OnChangeAgentMobile()
        {

            if (!ReferenceValue.editing)
            {
                if (!string.IsNullOrEmpty(SearchMobileNumber))
                {

                    if (IsMobNumberChanging) return;
                    IsMobNumberChanging = true;
                    try
                    {
                        // If the reference list is not loaded yet, loading is started and this
                        // number is not checked.
                        if (CrmStatic._referrenceList?.ReferenceList == null)
                        {
                            CrmStatic._referrenceList.LoadReferenceList();
                            return;
                        }
                        // Matching is an exact string comparison, so "98765 43210" does not match
                        // "9876543210".
                        var ResutlList = CrmStatic._referrenceList.ReferenceList.Where(reference => reference.Mob == SearchMobileNumber).ToList();
                        var matchingReference = CrmStatic._referrenceList.ReferenceList.FirstOrDefault(reference => reference.Mob == SearchMobileNumber); // Assuming exact match

                        // Offer to edit the existing agent with this number
                        if (ResutlList.Any() && matchingReference != null)
                        {
                            if (ReferenceValue.Mob != ResutlList.First().Mob)
                            {
                                ReferenceValue.Mob = ResutlList.First().Mob;
                            }
                            var result = await MessageBox2.GetService().ShowMD("Do you want to Update this Referer", "This number already registered\n", MessageBoxButton.YesNo);
                            if (result == MessageBoxResult.Yes)
                            {
                                // The record is looked up again by Idd and passed to UpdateFn,
                                // which switches the form to editing it.
                                var updatedReference = CrmStatic._referrenceList.ReferenceList.FirstOrDefault(reference => reference.Idd == matchingReference.Idd);
                                if (updatedReference != null)
                                    UpdateFn(updatedReference);
                            }
                        }
                    }
                    finally
                    {
                        IsMobNumberChanging = false;
                    }
                }

            }
        }
        /// <summary>
        /// Replaces the form with a copy of the given record and marks it as editing, so the next
        /// save updates it and later mobile changes are no longer checked.
        /// </summary>
        public void UpdateFn(AgentModel.ReferenceModel updatedReference)
        {
            ReferenceValue = updatedReference.ShallowCopy();
            ReferenceValue.editing = true;
        }
    }
}
