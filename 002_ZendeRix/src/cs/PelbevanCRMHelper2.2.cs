/*
 * Static helpers for the CRM leads screens. They save a lead as one JSON document in the
 * moredetails column of the leads table, and can also write a linked customer and an agent
 * reference. They also list and search leads, import leads from a spreadsheet, and read complaint
 * and status-history reports. Most methods build a MySQL statement by joining text with values
 * passed through PelbeVanDb.MEs, then run it with MySQLWorkAsync, MySQLStringAsync or the
 * row-streaming MySQLStreamAsync, and push results into view models or shared static lists such as
 * CrmStatic._leadList. The spreadsheet import runs in a fixed order over one MainClass: its
 * dtExcel table, the column mapping from AssignExcelCols, then the row writes in ExcelToLeads. A
 * service implementing IPelbevanCRMHelper is registered with SetService and fetched with
 * GetService, which throws until one is set.
 */
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp;
using ZendeRix.Constants;
using ZendeRix.Filters;
using ZendeRix.Helpers.Crm;
using ZendeRix.Models;
using ZendeRix.Models.Reports;
using ZendeRix.Models.Sealed.CrmClasses;
using ZendeRix.ViewModels;
using ZendeRix.VM.Crm;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Serialization;
using WooCommerceNET.WooCommerce.v3;
using static ZendeRix.Models.CompanyModel;
using static ZendeRix.Models.ProductionTaskModel;
using static ZendeRix.VM.Report.StockQueryVM;
using LeadStatus = ZendeRix.Models.LeadStatus;

namespace ZendeRix.cs
{
    /// <summary>
    /// Holds no instance state; the only shared state of its own is the static _currentService
    /// field, written by SetService and read by GetService.
    /// </summary>
    public class PelbevanCRMHelper2
    {
        /// <summary>
        /// Replaces whatever service was registered before; passing null makes GetService throw
        /// again.
        /// </summary>
        public static void SetService(IPelbevanCRMHelper service)
        {
            _currentService = service;
        }
        //_________________________________________________Crm_______________________________________
        #region Crm
        public static IPelbevanCRMHelper _currentService;
        
        /// <summary>
        /// GetCurrentIMessageService
        /// </summary>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public static IPelbevanCRMHelper GetService()
        {
            // Throws InvalidOperationException instead of returning null, so a caller gets either
            // a registered service or an exception.
            if (_currentService == null)
            {
                throw new InvalidOperationException("Service not set. Please set the service using SetService method.");
            }
            return _currentService;
        }
        /// <summary>
        /// Leads Save Action
        /// </summary>
        /// <param name="_leads"></param>
        /// <param name="_more"></param>
        /// <returns></returns>
        public static async Task<bool> SaveLeads(LeadsModel _leads,CusMoreLis _more)
        {
            // Returns true only after the lead row and any requested customer and agent records
            // are written. Any exception is caught at the bottom, sent to Debug and turned into
            // false, so callers do not see a throw. A failed customer save or update also returns
            // false, but by then the lead row has already been written.
            try
            {
                string _sql = "";
                // Collects the names of statuses already in the history; the check further down
                // uses them so a status is appended only when its name is new.
                List<string> _statusname = new List<string>();
                if (_leads.StatusList?.Count > 0)
                {
                    foreach (var item in _leads.StatusList)
                    {
                        _statusname.Add(item.StatusName);
                    }
                }
                // Collects the remark texts already recorded, so the current Description is
                // appended as a remark only when its exact text is not among them.
                List<string> _remark = new List<string>();
                if (_leads.RemarkList?.Count > 0)
                {
                    foreach (var item in _leads.RemarkList)
                    {
                        _remark.Add(item.Remark);
                    }
                }
                // For example, saving twice with the same Description adds one remark on the first
                // save and none on the second, because the text then matches an existing entry.
                if (!string.IsNullOrEmpty(_leads.Description) && !_remark.Contains(_leads.Description))
                {

                    // An empty RemarkDate defaults to today's date as yyyy-MM-dd; a null
                    // RemarkDate does not equal "" and stays null.
                    if(_leads.RemarkDate == "")
                    {
                        _leads.RemarkDate = DateTime.Now.ToString("yyyy-MM-dd");
                    }

                    // The null-conditional Add means a null RemarkList drops the new remark
                    // instead of throwing.
                    _leads.RemarkList?.Add(new RemarkUpdates
                    {
                        date = _leads.RemarkDate,
                        Remark = _leads.Description,
                        time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        Sales_Agent = _leads.SalesAgent
                    });
                }
                // A status entry is added only when a Status id is set and its display name
                // StatusName is not already in the history, so choosing again a status used
                // earlier adds nothing.
                if (!string.IsNullOrEmpty(_leads.Status) && !_statusname.Contains(_leads.StatusName))
                {
                    
                    // Same default as RemarkDate: only an empty string is replaced with today's
                    // date.
                    if(_leads.StatusDate == "")
                    {
                        _leads.StatusDate = DateTime.Now.ToString("yyyy-MM-dd");
                    }

                    // The entry keeps both the status id and its name, the full save time, and the
                    // chosen StatusDate as its day.
                    _leads.StatusList?.Add(new LeadsStatusUpdates
                    {
                        id = _leads.Status,
                        time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        Status = _leads.StatusName,
                        date = _leads.StatusDate,
                        Sales_AgentID = _leads.SalesAgent
                    });
                }
              
                // Formatting and parsing again drops sub-second parts, so a time of 10:15:30.789
                // is stored as 10:15:30; RemDate and InsDate get the same treatment when they have
                // values.
                _leads.Date = DateTime.Parse(_leads.Date.ToString("yyyy-MM-dd HH:mm:ss"));
                if (_leads.RemDate != null)
                {
                    _leads.RemDate = DateTime.Parse(_leads.RemDate.Value.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                if (_leads.InsDate != null)
                {
                    _leads.InsDate = DateTime.Parse(_leads.InsDate.Value.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                // A new lead takes one more than the current highest id, so an empty table gives
                // 1; an edited lead keeps its idx. The value is read before the insert below and
                // is stored inside the JSON.
                if (!_leads.editing)
                {
                    _leads.idx = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(id), 0)+1 FROM leads");
                }
                if (!_leads.editing)
                {
                    // Workflow rules run only for new leads and before serialisation, so anything
                    // they set on the lead is included in the saved JSON; their exceptions are
                    // swallowed so the save goes on.
                    try { await LeadWorkflowHelper.ApplyOnCreateAsync(_leads); } catch { /* non-fatal */ }
                }

                // The whole lead, including its status and remark histories, becomes one JSON
                // document, and later queries read single fields out of it with ->>.
                string _mdoredetails = JsonConvert.SerializeObject(_leads, ZendeRixHelper.JsonSettings);
                if (!_leads.editing)
                {
                    // An insert stores only moredetails; an edit overwrites the entire JSON of the
                    // row whose id equals idx, so the stored document becomes exactly the
                    // in-memory lead.
                    _sql = " INSERT INTO leads (moredetails) VALUES ('" + PelbeVanDb.MEs(_mdoredetails) + "')";
                }
                else
                {
                    _sql = $" UPDATE leads SET moredetails = '{PelbeVanDb.MEs(_mdoredetails)}' WHERE `id` = {_leads.idx} ";
                }
                // Capture edit-vs-new before the write.
                bool _leadWasEditing = _leads.editing;

                // The success message appears as soon as the lead row is written, before the
                // customer, agent, category and list steps below, any of which may still fail.
                await PelbeVanDb.MySQLWorkAsync(_sql);
                MessageBox2.GetService().ShowS("Lead saved Successfully");

                // Employee notification JSON flag — written after save so a
                // notification-write failure never fails the user's save path.
                // `_leadWasEditing` true => edit, false => create.
                try { await TaskNotifyHelper.WriteLeadFlag(_leads.idx, _leadWasEditing); } catch (Exception) { }

                // For a lead flagged as a customer, the lead's row id is looked up again by mobile
                // number and placed in the customer's moredetails idx, which links the customer
                // record back to the lead.
                if (_leads.Cust)
                {
                    _more.idx = await PelbeVanDb.MySQLStringAsync("SELECT `id` FROM leads WHERE COALESCE(`moredetails`->>'$.Mobile', '') = '" + PelbeVanDb.MEs(_leads.Mobile ?? "") + "'");
                    // Country and State are copied only when both are set. The state code lookup
                    // uses First, so a country and state pair missing from the government list
                    // throws, and the outer catch makes the save return false.
                    if (!string.IsNullOrEmpty(_leads.Country) && !string.IsNullOrEmpty(_leads.State))
                    {
                        _more.cusmores.State = _leads.State;
                        _more.cusmores.Country = _leads.Country;
                        _leads.StateCode = PelbevanPref._govRules.countryCode.countryList
                     .Where(x => x.country == _leads.Country)
                     .SelectMany(x => x.list)
                     .Where(y => y.name == _leads.State)
                     .First().code;
                    }
                    // Personal details are copied only when the other-details card is shown; DOB
                    // goes through a string format and parse, which keeps the date and the time to
                    // the second.
                    if (_leads.OtherDetailsCardShow)
                    {
                        string _dateOfBirth = _leads.DOB.ToString("yyyy-MM-dd'T'HH:mm:ss");
                        _more.cusmores.dob = DateTime.Parse(_dateOfBirth);
                        _more.cusmores.Gender = _leads.Gender;
                        _more.cusmores.Age = _leads.Age;
                        _more.cusmores.Job = _leads.Profession;
                    }
                    _more.cusmores.email = _leads.Email;
                    // An existing customer is found in the cached CrmStatic list by matching
                    // moredetails.idx to the lead id. When none matches, a new CustomerModel is
                    // used, and the branch below treats its null or empty id as the signal to
                    // create.
                    CustomerModel _customer = CrmStatic._customerList.AllCustomers.Any(customer => customer.moredetails.idx == _more.idx)
                        ? CrmStatic._customerList.AllCustomers.FirstOrDefault(customer => customer.moredetails.idx == _more.idx)
                        : new CustomerModel();
                    string _serialized1 = JsonConvert.SerializeObject(_more, ZendeRixHelper.JsonSettings);
                    CustomerModel _tempCustomer = new CustomerModel();
                    // The create branch builds a customer from the lead's name, mobile, address,
                    // location and state fields, with a shallow copy of _more as its details; on
                    // success its id becomes lastcus in the settings.
                    if (string.IsNullOrEmpty(_customer.id))
                    {
                        _tempCustomer.Name = _leads.FullName;
                        _tempCustomer.MobNo = _leads.Mobile;
                        _tempCustomer.address = _leads.Address;
                        _tempCustomer.place = _leads.Location;
                        _tempCustomer.state = _leads.State;
                        _tempCustomer.statecode = _leads.StateCode;
                        _tempCustomer.openingDate = _leads.Date;
                        _tempCustomer.moredetails = _more.ShallowCopy();
                        if (await _tempCustomer.SaveCustomer())
                        {
                            SettingsModel._PelbevanSet.lastcus = _tempCustomer.id;
                            MessageBox2.GetService().ShowS(_tempCustomer.Name + " is added", "");
                        }
                        else
                        {
                            MessageBox2.GetService().Alert(_tempCustomer.Name + " is failed to add.", "Something went wrong!", MessageType.Notification);
                            // Returning here skips the agent and category steps and the lead list
                            // reload, even though the lead row is already saved.
                            return false;
                        }
                    }
                    else
                    {
                        // The update branch keeps the cached customer's id and SlNo so
                        // UpdateCustomer targets the same record, and refreshes every other copied
                        // field from the lead.
                        _tempCustomer.id = _customer.id;
                        _tempCustomer.SlNo = _customer.SlNo;
                        _tempCustomer.Name = _leads.FullName;
                        _tempCustomer.MobNo = _leads.Mobile;
                        _tempCustomer.address = _leads.Address;
                        _tempCustomer.place = _leads.Location;
                        _tempCustomer.state = _leads.State;
                        _tempCustomer.statecode = _leads.StateCode;
                        _tempCustomer.openingDate = _leads.Date;
                        _tempCustomer.moredetails = _more.ShallowCopy();
                        if (await _tempCustomer.UpdateCustomer())
                        {
                            SettingsModel._PelbevanSet.lastcus = _tempCustomer.id;
                            MessageBox2.GetService().ShowS(_tempCustomer.Name + " is updated", "");
                        }
                        else
                        {
                            MessageBox2.GetService().Alert(_tempCustomer.Name + " is failed to update.", "Something went wrong!", MessageType.Notification);
                            return false;
                        }
                    }
                }

                // For a lead flagged as an agent, a reference record is written to the agent
                // table. Its idx comes from the next AccNo voucher number with the configured
                // prefix and suffix applied, and the insert or update is chosen by the reference's
                // editing flag.
                if (_leads.Agent)
                {
                    var _refid = "";
                    AgentModel.ReferenceModel _reference = new AgentModel.ReferenceModel();

                    if (_reference.idx == "")
                    {
                        // The formatted number is kept both as the reference idx and as the value
                        // later stored in lastcus.
                        var _invoice = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.AccNo, true);
                        string _fullInvoice;
                        string _refeid = (_fullInvoice = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.AccNo, _invoice));
                        _refid = _fullInvoice;
                        _reference.idx = _refeid;
                    }
                    var _moredetails = PelbeVanDb.MEs(JsonConvert.SerializeObject(_reference, ZendeRixHelper.JsonSettings));
                    if (!_reference.editing)
                    {
                        await PelbeVanDb.MySQLWorkAsync("INSERT INTO agent (moredetails) VALUES('" + _moredetails + "')", "Referer Details Added");
                    }
                    else
                    {
                        _refid = _reference.idx;
                        // An update finds the agent row by the idx inside its JSON, not by the
                        // table's id column.
                        await PelbeVanDb.MySQLWorkAsync($"UPDATE `agent` SET `moredetails` = '{_moredetails}' WHERE `moredetails`->>'$.idx' = '{_refid}' ", "Referer Details Updated");
                        SettingsModel._PelbevanSet.lastcus = _refid;
                    }
                    // lastcus ends up holding the agent reference id, replacing the customer id
                    // set above when both the customer and agent flags are on.
                    SettingsModel._PelbevanSet.lastcus = _refid;

                }
                // A new profession is appended to the shared list in pelbevan_pref. The list is
                // read fresh from the database first, so entries saved by others are kept. If the
                // stored value is not valid JSON, the list restarts with only this entry. Contains
                // is case-sensitive, so "Doctor" and "doctor" are both kept.
                if (!string.IsNullOrEmpty(_leads.Profession))
                {
                    // Clearing first means a missing or invalid stored value leaves a list that
                    // holds only the new entry, not a leftover local list.
                    _leads.ProfessionList.Clear();
                    var _Selectprofession = "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'ProfessionCatogery'";
                    var _profession = await PelbeVanDb.MySQLStringAsync(_Selectprofession);
                    if (ZendeRixHelper.IsValidJson(_profession))
                    {
                        _leads.ProfessionList = JsonConvert.DeserializeObject<List<string>>(_profession) ?? new List<string>();
                    }
                    if (!_leads.ProfessionList.Contains(_leads.Profession))
                    {
                        _leads.ProfessionList.Add(_leads.Profession);
                        var _serialized = JsonConvert.SerializeObject(_leads.ProfessionList, ZendeRixHelper.JsonSettings);
                        // UpsertPelbevanPrefByMode only builds the SQL text for the
                        // ProfessionCatogery row with the escaped list JSON; the next line runs
                        // it.
                        var _Updatespref = PelbeVanDb.UpsertPelbevanPrefByMode("ProfessionCatogery", PelbeVanDb.MEs(_serialized));
                        await PelbeVanDb.MySQLWorkAsync(_Updatespref);
                    }
                }
                // Business categories go through the same steps as professions, read, merge and
                // upsert, under the BusinessCategory mode, and the Contains check is again
                // case-sensitive.
                if (!string.IsNullOrEmpty(_leads.BisCat))
                {
                    _leads.BusinessCategory.Clear();
                    var _Selectprofession = "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'BusinessCategory'";
                    var _profession = await PelbeVanDb.MySQLStringAsync(_Selectprofession);
                    if (ZendeRixHelper.IsValidJson(_profession))
                    {
                        _leads.BusinessCategory = JsonConvert.DeserializeObject<List<string>>(_profession) ?? new List<string>();
                    }
                    if (!_leads.BusinessCategory.Contains(_leads.BisCat))
                    {
                        _leads.BusinessCategory.Add(_leads.BisCat);
                        var _serialized = JsonConvert.SerializeObject(_leads.BusinessCategory, ZendeRixHelper.JsonSettings);
                        var _Updatespref = PelbeVanDb.UpsertPelbevanPrefByMode("BusinessCategory", PelbeVanDb.MEs(_serialized));
                        await PelbeVanDb.MySQLWorkAsync(_Updatespref);
                    }
                }

                // Dispose is called on the lead after every write is done, and the shared lead
                // list is then reloaded so screens show the saved row.
                _leads.Dispose();
                CrmStatic._leadList.LoadLead();
                return true;
            }
            catch (Exception ex)
            {
                // Errors go to the Debug channel of the message service rather than a user alert,
                // and false tells the caller the save did not finish.
                MessageBox2.GetService().Debug(ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Complaint report Ticket List
        /// </summary>
        /// <param name="ComplaintMain"></param>
        /// <returns></returns>
        public static async Task ShowDatagrdCompliantReport(ComplaintReportVM ComplaintMain)
        {
            try
            {
                // Both bounds are formatted as yyyy-MM-dd and compared as text with the Date
                // pulled from each complaint's JSON. BETWEEN includes both ends, so a range from
                // the 1st to the 31st of a month keeps complaints dated on the 31st.
                string where1 = $" (Date BETWEEN '{ComplaintMain.Datefrom.ToString("yyyy-MM-dd")}' AND '{ComplaintMain.Dateto.ToString("yyyy-MM-dd")}') ";
                // Rows whose RecordType is TicketDesk are left out, and a missing RecordType
                // counts as an empty string, so those rows stay in. The inner select exposes Date
                // so the outer WHERE and ORDER BY can use it.
                string _sql = "SELECT * FROM(SELECT *, DATE_FORMAT(moredetails->>'$.Date','%Y-%m-%d') AS 'Date' FROM complaints WHERE COALESCE(moredetails->>'$.RecordType','') != 'TicketDesk')x WHERE " + where1 + " ORDER BY Date ";
                // A NULL moredetails is read as an empty JSON object, which gives a complaint with
                // default values; each complaint is shallow-copied before it is added to the view
                // model.
                await foreach (var _moredetails in PelbeVanDb.MySQLStreamAsync(_sql, r => r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails")))
                {
                    vmCustomerComplaints _complaint = JsonConvert.DeserializeObject<vmCustomerComplaints>(_moredetails) ?? new vmCustomerComplaints();
                    ComplaintMain.AddComplaints(_complaint.ShallowCopy());
                }
            }
            catch (Exception ex)
            {
                // Errors are shown with ShowI, and complaints added before the error stay in the
                // view model.
                MessageBox2.GetService().ShowI(ex.Message, "error");
            }
        }
        /// <summary>
        /// Deleting lead from Database
        /// </summary>
        /// <param name="id"></param>
        /// <param name="callback"></param>
        public static async void DeleteLead(string id, Action callback = null)
        {
            // Because this is async void, callers cannot await it or catch its errors. The
            // callback is the only sign of completion, and it runs only when the user answers Yes
            // and the DELETE succeeds.
            var _response = await MessageBox2.GetService().ShowMD("Are you sure want delete this?", "Confirm Deletion", MessageBoxButton.YesNo);
            if (_response == MessageBoxResult.Yes)
            {
                try
                {
                    await PelbeVanDb.MySQLWorkAsync("Delete FROM `leads` WHERE `id`='" + PelbeVanDb.MEs(id ?? "") + "';", "Deleted");
                    callback?.Invoke();
                }
                catch (Exception ex)
                {
                    // On failure the message is shown in a modal box and the callback is not
                    // invoked.
                    await MessageBox2.GetService().ShowMD(ex.Message);
                }
            }
        }
        /// <summary>
        /// loading lead list
        /// </summary>
        /// <returns></returns>
        public static async Task LoadLeadList()
        {
            // The employee list and the staff login details are both refreshed, in this order,
            // before any lead is read.
            await PelbevanPref._hrmModel.LoadEmployeeList();
            await HrmStatic._staffLoginList.LoadStaffLoginDetails();
            string _where = "";
            // With LeadsViewPower set, only leads where the logged-in staff id is LeadingStaff,
            // AssignedTo or SalesAgent are listed. When there is no logged-in id, _where stays
            // empty and all leads are listed.
            if (PelbevanPref._accessLimit.CRM.LeadsViewPower)
            {
                var _loginStaffId = PelbeVanHelper1.LoginStaffId();
                if (!string.IsNullOrEmpty(_loginStaffId))
                {
                    _where = $"WHERE (COALESCE(moredetails->>'$.LeadingStaff','')='{_loginStaffId}' OR COALESCE(moredetails->>'$.AssignedTo','')='{_loginStaffId}' OR COALESCE(moredetails->>'$.SalesAgent','')='{_loginStaffId}')";
                }
            }
            // Only five display fields are pulled from the JSON, each wrapped in COALESCE with an
            // empty string, so the GetString calls below receive no NULL.
            var _leadSQL = @"SELECT COALESCE(moredetails->>'$.CompanyName', '') AS 'CompanyName', COALESCE(moredetails->>'$.Mobile', '') AS 'Mobile', COALESCE(moredetails->>'$.FullName', '') AS 'Customer',
                COALESCE(moredetails->>'$.Address', '') AS 'Address', COALESCE(moredetails->>'$.SalesAgent', '') AS 'SalesAgent' FROM leads " + _where + ";";
            // The shared list is cleared before streaming so a reload replaces the entries instead
            // of appending; a null leadList skips the clear.
            CrmStatic._leadList.leadList?.Clear();
            await foreach (var _leadInfo in PelbeVanDb.MySQLStreamAsync(_leadSQL, r => new LeadBasicInfoModel
            {
                Mobile = r.GetString("Mobile"),
                FullName = r.GetString("Customer"),
                CompanyName = r.GetString("CompanyName"),
                Address = r.GetString("Address"),
                SalesAgent = r.GetString("SalesAgent"),
            }))
            {
                // Each row is moved into a LeadsSearchModel, and a shallow copy is added through
                // ListLeadAdd.
                var _leads = new LeadsSearchModel
                {
                    Address = _leadInfo.Address,
                    FullName = _leadInfo.FullName,
                    CompanyName = _leadInfo.CompanyName,
                    SalesAgent = _leadInfo.SalesAgent,
                    Mobile = _leadInfo.Mobile
                };
                CrmStatic._leadList.ListLeadAdd(_leads.ShallowCopy());
            }
        }

        /// <summary>
        /// Upload Excel File To Database
        /// </summary>
        public static async void LeadsExcelUpload()
        {
            // Passes one MainClass through ExcelUpload, AssignExcelCols and ExcelToLeads in that
            // order, so each step sees what the previous one left in it. Because this is async
            // void, an exception from any step surfaces only through ShowE here.
            try
            {
                MainClass _mainClass1 = new MainClass();
                ExcelUpload(_mainClass1);
                await AssignExcelCols(_mainClass1);
                await ExcelToLeads(_mainClass1);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }
        /// <summary>
        /// Select Excel File
        /// </summary>
        /// <param name="_mainClass"></param>
        public static void ExcelUpload(MainClass _mainClass)
        {
        }
        /// <summary>
        /// Get Data Table From Csv File
        /// </summary>
        /// <param name="_mainClass"></param>
        /// <param name="csv_file_path"></param>
        private static void GetDataTableFromCSVFile(MainClass _mainClass, string csv_file_path)
        {
            // Fields are split on commas and quoted fields are honoured, so a quoted "12, Main
            // Road" stays one field.
            string _columns = ",";
            // Clear removes rows but not columns, so this expects a dtExcel with no columns yet; a
            // header name already present makes Columns.Add throw, and the catch reports it.
            _mainClass.dtExcel.Clear();
            try
            {
                using (Microsoft.VisualBasic.FileIO.TextFieldParser csvReader = new Microsoft.VisualBasic.FileIO.TextFieldParser(csv_file_path))
                {
                    csvReader.SetDelimiters(new string[] { _columns });
                    csvReader.HasFieldsEnclosedInQuotes = true;
                    //Read columns from CSV file 
                    string[] columns = csvReader.ReadFields();
                    // The first record is taken as the header row; each name becomes a nullable
                    // column, and these names are what AssignExcelCols later matches against the
                    // leads table.
                    foreach (string column in columns)
                    {
                        DataColumn datacolumn = new DataColumn(column);
                        datacolumn.AllowDBNull = true;
                        _mainClass.dtExcel.Columns.Add(datacolumn);
                    }
                    while (!csvReader.EndOfData)
                    {
                        string[] fieldData = csvReader.ReadFields();
                        //Keep empty values as empty strings
                        for (int i = 0; i < fieldData.Length; i++)
                        {
                            if (fieldData[i] == "")
                            {
                                fieldData[i] = string.Empty;
                            }
                        }
                        // Rows.Add matches fields to columns by position. A record with more
                        // fields than headers throws and ends the read through the catch, and the
                        // rows read so far are kept.
                        _mainClass.dtExcel.Rows.Add(fieldData);
                    }
                }
            }
            catch (Exception ex)
            {
                // The full exception text is shown in a modal box with no rethrow, so the caller
                // goes on with whatever dtExcel holds.
                MessageBox2.GetService().ShowMD(ex.ToString(), "Pics: Document Upload", MessageBoxButton.OK);
            }
        }

        //------------------------------------------------------------- Load Excel

        //********** Columns
        public static async Task AssignExcelCols(MainClass _mainClass)
        {
            // cols is cleared before the checks, so a null or empty table leaves no column
            // mappings behind.
            _mainClass.cols.Clear();
            if (_mainClass.dtExcel == null ) 
            {
                MessageBox2.GetService().ShowN("Invalid file");
                return;
            }
            if ( _mainClass.dtExcel.Rows.Count == 0)
            {
                MessageBox2.GetService().ShowN("No rows in excel");
                return;
            }
            
            // SHOW COLUMNS returns one row per leads column; its Field, Type, Null, Key and Extra
            // values are read as strings into mdDbCols.
            var _query = "SHOW COLUMNS FROM leads ";
            _mainClass.mdDbCols.Clear();
            await foreach (var _dbstock in PelbeVanDb.MySQLStreamAsync(_query, r => new dbCols
            {
                Field = r.GetString("Field"),
                Type = r.GetString("Type"),
                Null = r.GetString("Null"),
                Key = r.GetString("Key"),
                Extra = r.GetString("Extra")
            }))
            {
                _mainClass.mdDbCols.Add(_dbstock);
            }

            // Case-insensitive lookup: fileCol → actual db column name
            var dbMap = _mainClass.mdDbCols.ToDictionary(x => x.Field.ToLower(), x => x.Field);

            _mainClass.cols.Clear();
            foreach (DataColumn _dc in _mainClass.dtExcel.Columns)
            {
                // A header that matches no table column, compared without case, is still listed
                // with an empty dbCol. For example, a header MoreDetails maps to moredetails,
                // while Phone maps to an empty string.
                dbMap.TryGetValue(_dc.ColumnName.ToLower(), out string? _dbCol);
                _mainClass.cols.Add(new excelCols
                {
                    fileCol = _dc.ColumnName,
                    dbCol = _dbCol ?? string.Empty
                });
            }
        }
        /// <summary>
        /// For each spreadsheet row, builds a lead from the mapped columns, records any new status
        /// and business category in pelbevan_pref, gives it the next id and inserts it as one JSON
        /// document. Nothing here catches exceptions, so a failing row stops the import, and the
        /// rows already inserted stay.
        /// </summary>
        public static async Task ExcelToLeads(MainClass _mainClass)
        {
            // The seen-status list spans all rows, so each new status is inserted only once.
            var _statusname = new List<string>();
            // Loading the status list before the loop lets the first row be checked against
            // statuses that already exist.
            await PelbevanPref._leadStatusList.LoadLeadStatus();
            foreach (DataRow _row in _mainClass.dtExcel.Rows)
            {
                var _leads = new LeadsModel();
                // This list is recreated for every row.
                var _list = new List<LeadsModel>();
                // Populate matched columns dynamically
                foreach (var _col in _mainClass.cols)
                {
                    string _fileCol = _col.fileCol;
                    string _dbCol = _col.dbCol;
                    // A column mapped to moredetails turns the whole row into the lead: each
                    // non-null cell becomes a JSON property named after its header, so headers
                    // that name a LeadsModel property fill it. This replaces the lead object, so
                    // values set earlier in the loop from other columns are lost if this mapping
                    // comes later.
                    if (_dbCol.ToLower() == "moredetails")
                    {
                        var _morelist = new JObject();
                        foreach (DataColumn _c in _row.Table.Columns)
                        {
                            if (_row[_c] != DBNull.Value)
                                _morelist[_c.ColumnName] = _row[_c].ToString();
                        }
                        // Deserialize the row into a lead
                        _leads = _morelist.ToObject<LeadsModel>() ?? new LeadsModel();
                        // The cell of the column mapped to moredetails is also tried as the lead's
                        // date. When it parses, the time is dropped, so a cell at 14:20 gives that
                        // day at midnight; otherwise Date keeps what the JSON step set.
                        _leads.Date = DateTime.TryParse(_row[_fileCol].ToString(), out var _cellDate) ? DateTime.Parse(_cellDate.ToString("yyyy-MM-dd")) : _leads.Date;


                    }
                    else
                    {

                        // Any other mapped column sets, by reflection, the LeadsModel property
                        // named exactly like the table column; GetProperty is case-sensitive, and
                        // an empty dbCol finds nothing, so that column is skipped.
                        // Convert.ChangeType throws on values it cannot convert.
                        var _prop = typeof(LeadsModel).GetProperty(_dbCol);
                        if (_prop != null && _row.Table.Columns.Contains(_fileCol))
                        {
                            var _val = _row[_fileCol];
                            if (_val != null && _val != DBNull.Value)
                                _prop.SetValue(_leads, Convert.ChangeType(_val, _prop.PropertyType));
                        }
                    }

                }
                _list.Add(_leads.ShallowCopy());
               
                // A status is inserted as a new LeadStatus row only if this import has not added
                // it already and no stored StatusAdd matches it ignoring case; _statusname itself
                // compares with exact case.
                if (!string.IsNullOrEmpty(_leads.Status))
                {
                    var _statusupdate = new AddStatus();
                    if (!_statusname.Contains(_leads.Status)
                        && !PelbevanPref._leadStatusList.LeadsData.Any(x => string.Equals(x.StatusAdd, _leads.Status, StringComparison.OrdinalIgnoreCase)))
                    {
                        _statusname.Add(_leads.Status);
                        // The new status takes the highest stored Order read as an integer, or 0
                        // when no LeadStatus rows exist.
                        var _Getordersatus = "SELECT COALESCE(MAX(COALESCE(`moredetails`->>'$.Order',0)),0) FROM pelbevan_pref WHERE `mode`='LeadStatus';";
                        _statusupdate.Order = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync(_Getordersatus));
                        _statusupdate.StatusAdd = _leads.Status;
                        var _serial = JsonConvert.SerializeObject(_statusupdate);
                        var _Updateorder = "INSERT INTO pelbevan_pref (`mode`,`moredetails`) VALUES ('LeadStatus','" + PelbeVanDb.MEs(_serial) + "')";
                        await PelbeVanDb.MySQLWorkAsync(_Updateorder);
                        _statusupdate.Dispose();
                        // Reloading after the insert lets the lookup further down find the new
                        // status's idx and stops later rows from inserting it again.
                        await PelbevanPref._leadStatusList.LoadLeadStatus();
                    }
                }
                // The stored category list is read again for every row, so categories added by
                // earlier rows are kept when a later row adds its own.
                if (!string.IsNullOrEmpty(_leads.BisCat))
                {
                    _leads.BusinessCategory.Clear();
                    var _Selectprofession = "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'BusinessCategory'";
                    var _profession = await PelbeVanDb.MySQLStringAsync(_Selectprofession);
                    if (ZendeRixHelper.IsValidJson(_profession))
                    {
                        _leads.BusinessCategory = JsonConvert.DeserializeObject<List<string>>(_profession) ?? new List<string>();
                    }
                    if (!_leads.BusinessCategory.Contains(_leads.BisCat))
                    {
                        _leads.BusinessCategory.Add(_leads.BisCat);
                        var _serialized = JsonConvert.SerializeObject(_leads.BusinessCategory, ZendeRixHelper.JsonSettings);
                        var _Updatespref = PelbeVanDb.UpsertPelbevanPrefByMode("BusinessCategory", PelbeVanDb.MEs(_serialized));
                        await PelbeVanDb.MySQLWorkAsync(_Updatespref);
                    }
                }
                var _getIdx = "SELECT COALESCE(MAX(id),0)+1 FROM leads";
                // Both idx and idd get one more than the current highest id; each row is inserted
                // before the next row runs this query, so consecutive rows get consecutive values.
                _leads.idx=_leads.idd = await PelbeVanDb.MySQLStringAsync(_getIdx);
                if (!string.IsNullOrEmpty(_leads.Status))
                {                
                    // Status becomes the idx of the stored status whose StatusAdd equals Stat
                    // ignoring case, or an empty string when none does; the history entry then
                    // holds that value as both id and Status, dated with the lead's date.
                    _leads.Status = PelbevanPref._leadStatusList.LeadsData.Any(x => x.StatusAdd.ToLower() == _leads.Stat.ToLower())
                    ? PelbevanPref._leadStatusList.LeadsData.Where(x => x.StatusAdd.ToLower() == _leads.Stat.ToLower()).First().idx
                    : "";
                    _leads.StatusList.Add(new LeadsStatusUpdates
                    {
                        date = _leads.Date.ToString("yyyy-MM-dd"),
                        id = _leads.Status,
                        Status = _leads.Status,
                    });
                }
                // Each row is inserted on its own, with the lead only in moredetails.
                string _mdoredetails = JsonConvert.SerializeObject(_leads, ZendeRixHelper.JsonSettings);
                var _leadSQL = "INSERT INTO `leads` (`moredetails`) VALUES ('" + PelbeVanDb.MEs(_mdoredetails) + "')";
                await PelbeVanDb.MySQLWorkAsync(_leadSQL);
            }
            // This message appears once after the loop, also when the table had no rows.
            MessageBox2.GetService().ShowS("Successfully Uploaded");
        }
        /// <summary>
        /// Lead Remark and Status Report
        /// </summary>
        /// <param name="leadsReport"></param>
        public static async Task LeadingSearch(LeadsReportVM leadsReport)
        {
            // ProgressBar works as a busy flag: a call made while a search runs returns at once,
            // and the finally block clears it even after an error.
            if (!leadsReport.ProgressBar)
            {
                leadsReport.ProgressBar = true;
                leadsReport.Dispose();
                var _power = "";
                try
                {
                    // slno is captured by the row-mapping lambda below and numbers the leads 1, 2,
                    // 3 in the order MySQL returns them.
                    int slno = 1;
                    leadsReport.ProgressBar = true;
                    if (!string.IsNullOrEmpty(leadsReport.ReportSearch.Mobile))
                    {
                        // With a mobile number in the search, the lead stored under that number is
                        // loaded into Leadsx; a missing or non-JSON result leaves Leadsx
                        // unchanged.
                        var Leadx = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM leads WHERE COALESCE(moredetails->>'$.Mobile', '') = '" + PelbeVanDb.MEs(leadsReport.ReportSearch.Mobile) + "' ");
                        if (ZendeRixHelper.IsValidJson(Leadx))
                        {
                            leadsReport.Leadsx = (JsonConvert.DeserializeObject<LeadsModel>(Leadx) ?? new LeadsModel()).ShallowCopy();
                        }
                        leadsReport.InputChange();
                    }
                    #region Access Limit
                    // Limits the search to leads where the logged-in staff id is LeadingStaff,
                    // AssignedTo or SalesAgent, joined to the other filters with AND.
                    if (PelbevanPref._accessLimit.CRM.LeadsViewPower)
                    {
                        _power = $" AND (COALESCE(moredetails->>'$.LeadingStaff', '') = '{PelbeVanHelper1.LoginStaffId()}'" +
                        $" OR COALESCE(moredetails->>'$.AssignedTo', '') = '{PelbeVanHelper1.LoginStaffId()}'" +
                        $" OR COALESCE(moredetails->>'$.SalesAgent', '') = '{PelbeVanHelper1.LoginStaffId()}')";
                    }
                    if (!string.IsNullOrEmpty(leadsReport.ReportSearch.Mobile))
                    {
                        var Leadx = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM leads WHERE COALESCE(moredetails->>'$.Mobile', '') = '" + PelbeVanDb.MEs(leadsReport.ReportSearch.Mobile) + "' ");
                        if (ZendeRixHelper.IsValidJson(Leadx))
                        {
                            leadsReport.Leadsx = (JsonConvert.DeserializeObject<LeadsModel>(Leadx) ?? new LeadsModel()).ShallowCopy();
                        }
                        leadsReport.InputChange();
                    }
                    #endregion
                    // WHERE 1=1 lets each optional filter below be appended with a leading AND,
                    // whether or not an earlier filter applied.
                    string _sql = @"
                 SELECT * FROM leads WHERE 1=1 " + _power;
                    if (!string.IsNullOrEmpty(leadsReport.ReportSearch.AssignedTo))
                    {
                        _sql += " AND COALESCE(moredetails->>'$.AssignedTo', '') = '" + PelbeVanDb.MEs(leadsReport.ReportSearch.AssignedTo) + "'";
                    }
                    if (!string.IsNullOrEmpty(leadsReport.ReportSearch.LeadingStaff))
                    {
                        _sql += " AND COALESCE(moredetails->>'$.LeadingStaff', '') = '" + PelbeVanDb.MEs(leadsReport.ReportSearch.LeadingStaff) + "'";
                    }
                    if (!string.IsNullOrEmpty(leadsReport.ReportSearch.SalesAgent))
                    {
                        _sql += " AND COALESCE(moredetails->>'$.SalesAgent', '') = '" + PelbeVanDb.MEs(leadsReport.ReportSearch.SalesAgent) + "'";
                    }
                    if (!string.IsNullOrEmpty(leadsReport.ReportSearch.Status))
                    {
                        _sql += " AND COALESCE(moredetails->>'$.Status', '') = '" + PelbeVanDb.MEs(leadsReport.ReportSearch.Status) + "'";
                    }
                    // A BusinessCategory of All means no category filter.
                    if (!string.IsNullOrEmpty(leadsReport.ReportSearch.BusinessCategory) && leadsReport.ReportSearch.BusinessCategory != "All")
                    {
                        _sql += " AND COALESCE(moredetails->>'$.BisCat', '') = '" + PelbeVanDb.MEs(leadsReport.ReportSearch.BusinessCategory) + "'";
                    }
                    // Customer limits the results to leads whose stored Cust flag reads true; a
                    // missing flag counts as false.
                    if (leadsReport.ReportSearch.Customer)
                    {
                        _sql += " AND COALESCE(moredetails->>'$.Cust', 'false') = 'true'";
                    }
                    
                    #region Count Function
                    // The progress step comes from the number of leads with the searched mobile,
                    // divided into 100 with integer division, so a count of 3 gives 33 per row.
                    // With a count of 0 the step keeps its earlier value.
                    var _count = await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM leads WHERE  COALESCE(moredetails->>'$.Mobile', '') = '" + PelbeVanDb.MEs(leadsReport.ReportSearch.Mobile ?? "") + "'");
                    

                    if (ZendeRixHelper.ConvertToInt(_count) > 0)
                    {
                        leadsReport.ProgressStep = 100 / ZendeRixHelper.ConvertToInt(_count);
                    }
                    #endregion
                    

                    // A NULL moredetails becomes an empty lead; each lead is numbered and
                    // shallow-copied inside the lambda before the loop body adds it and advances
                    // ProgressPerc.
                    await foreach (var _v in PelbeVanDb.MySQLStreamAsync(_sql, r =>
                    {
                        var _lead = JsonConvert.DeserializeObject<LeadsModel>(
                            r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails")
                        ) ?? new LeadsModel();
                        _lead.slno = slno++;
                        return _lead.ShallowCopy();
                    }))
                    {
                        leadsReport.ProgressPerc += leadsReport.ProgressStep;
                        leadsReport.AddLeadsList(_v);
                    }

                    leadsReport.ProgressBar = false;
                    leadsReport.InputChange();
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().ShowE(ex.Message);
                }
                finally
                {
                    leadsReport.ProgressBar = false;
                }
            }
        }

        /// <summary>
        /// Checking Mobile no. existance
        /// </summary>
        /// <param name="_leads"></param>
        /// <param name="mobno"></param>
        /// <returns></returns>
        public static async Task SelectMobList(LeadsModel _leads, string mobno)
        {
            // Returns at once only for an empty string; a null mobno still reaches the prompt.
            string _where = "";
            if (mobno == "")
            {
                return;
            }
            _leads.Mobile = mobno;
            // Yes loads the stored lead for editing, No copies basic contact fields from matching
            // leads, and Cancel clears the mobile number; any other answer only closes the popup.
            var _selectedValue = await MessageBox2.GetService().ShowMD("Do you want to Update this lead", "This are already registered\n", MessageBoxButton.YesNoCancel);
            if (_selectedValue == MessageBoxResult.Yes)
            {

                if (PelbevanPref._accessLimit.CRM.LeadsViewPower)
                {
                    var _loginStaffId = PelbeVanHelper1.LoginStaffId();
                    if (!string.IsNullOrEmpty(_loginStaffId))
                    {
                        _where = $" AND ( COALESCE(moredetails->>'$.LeadingStaff', '') = '{_loginStaffId}' " +
                                 $"OR COALESCE(moredetails->>'$.AssignedTo', '') = '{_loginStaffId}' " +
                                 $"OR COALESCE(moredetails->>'$.SalesAgent', '') = '{_loginStaffId}') ";
                    }
                    else
                    {
                        _where = "";
                    }
                }
                // The exact-match query carries the visibility filter, so a lead held by other
                // staff returns nothing and leads to the no-access alert.
                var _result = await PelbeVanDb.MySQLStringAsync($"SELECT moredetails FROM leads WHERE `moredetails`->>'$.Mobile' = '{PelbeVanDb.MEs(mobno ?? "")}' {_where};");
                // Dispose runs before PopulateObject. With ObjectCreationHandling.Replace,
                // collections such as StatusList are replaced by the stored ones instead of having
                // stored items appended.
                _leads.Dispose();
                if (ZendeRixHelper.IsValidJson(_result))
                {
                    JsonConvert.PopulateObject(_result, _leads, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                    // Setting editing makes the next SaveLeads update this row instead of
                    // inserting a new one.
                    _leads.editing = true;
                }
                else
                {
                    MessageBox2.GetService().Alert("You have no access edit this lead. Please contact administrator", "", MessageType.Notification);
                    _leads.Dispose();
                }
               
                _leads.LoadStaffList();
            }
            else if (_selectedValue == MessageBoxResult.No)
            {
                // No uses a LIKE match, so partial numbers also match; when several leads match,
                // each one overwrites the form fields in turn and the last row read wins.
                var _query = @"SELECT id AS 'id', moredetails->>'$.Mobile' AS 'Mobile' , moredetails->>'$.Email' AS 'Email', moredetails->>'$.FullName' AS 'FullName',
                    moredetails->> '$.CompanyName' AS 'CompanyName', moredetails->> '$.Address' AS 'Address' FROM `leads` WHERE moredetails->>'$.Mobile' LIKE '%" + PelbeVanDb.MEs(mobno ?? "") + "%' ;";
                await foreach (var _lead in PelbeVanDb.MySQLStreamAsync(_query, r => new LeadBasicInfoModel
                {
                    Id = r.IsDBNull("id") ? "" : r.GetString("id"),
                    Mobile = r.IsDBNull("Mobile") ? "" : r.GetString("Mobile"),
                    Email = r.IsDBNull("Email") ? "" : r.GetString("Email"),
                    FullName = r.IsDBNull("FullName") ? "" : r.GetString("FullName"),
                    CompanyName = r.IsDBNull("CompanyName") ? "" : r.GetString("CompanyName"),
                    Address = r.IsDBNull("Address") ? "" : r.GetString("Address"),
                }))
                {
                    _leads.FullName = _lead.FullName;
                    _leads.CompanyName = _lead.CompanyName;
                    _leads.Address = _lead.Address;
                    _leads.Mobile = _lead.Mobile;
                    _leads.Email = _lead.Email;
                    _leads.leadsviewPopup = false;
                }
                _leads.LoadStaffList();
            }
            else if (_selectedValue == MessageBoxResult.Cancel)
            {
                // Cancel tells the user the number is taken and empties Mobile on the form.
                await MessageBox2.GetService().ShowMD("sorry, this number was already used ");
                _leads.Mobile = "";
            }

            _leads.leadsviewPopup = false;
        }
        /// <summary>
        /// Leads Status update
        /// </summary>
        /// <param name="reportModel"></param>
        /// <param name="_leads"></param>
        /// <returns></returns>
        public static async Task LoadLeadStatusReport(LeadsReportVM reportModel, LeadsModel _leads)
        {
            // A null lead leaves the report's status list untouched.
            if (_leads != null)
            {
                reportModel.statusList.Clear();
                string mobile = _leads.Mobile;
                // JSON_TABLE expands each lead's StatusList into one row per entry with its id,
                // date and time, and leads whose moredetails is not valid JSON give no rows. Each
                // id is joined to the LeadStatus row in pelbevan_pref with the same id to get its
                // StatusAdd name; an id with no match yields NULL, read below as an empty string.
                string _sql1 = "SELECT * from(SELECT  `date1`,`time1`, STR_TO_DATE(l.MoreDetails->> '$.Date', '%d-%m-%Y') AS 'Date', STR_TO_DATE(l.moredetails->> '$.InsDate', '%d-%m-%Y') AS 'InsDate',\r\n" +
                    "                coalesce(l.moredetails->>'$.Mobile','') AS 'Mobile', STR_TO_DATE(l.moredetails->> '$.RemDate', '%d-%m-%Y') AS 'RemDate', s.moredetails->>'$.StatusAdd' AS 'status' FROM leads l,\r\n" +
                    "                JSON_TABLE( CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.StatusList' ELSE null END, '$[*]' COLUMNS(uid VARCHAR(20) PATH '$.id' ,`date1` VARCHAR(20) PATH '$.date',`time1` VARCHAR(20) PATH '$.time' ) ) j\r\n" +
                    "                LEFT JOIN pelbevan_pref s ON j.uid = s.id AND s.mode = 'LeadStatus')x WHERE Mobile = '" + PelbeVanDb.MEs(mobile ?? "") + "' ";

                await foreach (var s in PelbeVanDb.MySQLStreamAsync(_sql1, r => new LeadsStatus
                {
                    date = r.IsDBNull("date1") ? "" : r.GetString("date1"),
                    time = r.IsDBNull("time1") ? "" : r.GetString("time1"),
                    id = r.IsDBNull("status") ? "" : r.GetString("status"),
                }))
                {
                    // The id shown in the report holds the status name from the join, not the
                    // numeric status id.
                    var _Status = new LeadsStatusUpdates
                    {
                        date = s.date,
                        time = s.time,
                        id = s.id,
                    };
                    reportModel.AddStatus(_Status);
                }
            }
        }
        /// <summary>
        /// Attribute update after pics settings
        /// </summary>
        /// <returns></returns>
        public static async Task AttributeUpdated()
        {
            // Stores the current time as an epoch value under the AttributesUpdate mode, upserting
            // that one pelbevan_pref row on each call.
            var epoch = PelbeVanHelper1.TimeToEpoch(DateTime.Now);
            var query = PelbeVanDb.UpsertPelbevanPrefByMode("AttributesUpdate", $"{epoch}");
            await PelbeVanDb.MySQLWorkAsync(query);
        }
        #endregion

    }
}
