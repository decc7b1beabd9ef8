/*
 * Static helpers for the CRM lead and complaint screens: they save a lead as a JSON document in
 * the leads table, read leads back into shared lists and reports, import spreadsheet rows as
 * leads, and save complaints. Saving a lead runs in a fixed order: a duplicate-mobile check by
 * digits, then remark and status history, then the insert or update, then optional syncing into a
 * customer record, an agent reference row and the shared profession and business-category lists in
 * pelbevan_pref. Results land in shared static holders such as CrmStatic._leadList and
 * CrmStatic._customerList, and staff ids are turned into names from PelbevanPref._hrmModel. The
 * import path needs its steps in order: a filled MainClass.dtExcel, then AssignExcelCols to map
 * sheet headers to leads columns, then ExcelToLeads to write the rows.
 */
using PdfSharp;
using static ZendeRix.Models.Sealed.CrmClasses;
using System.IO;
using System.Net.Http;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using WooCommerceNET.WooCommerce.v3;
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using LiveChartsCore.SkiaSharpView.Extensions;
using LiveChartsCore.SkiaSharpView.Painting;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Models;
using ZendeRix.Constants;
using ZendeRix.VM.Crm;

namespace ZendeRix.cs
{
    public partial class PelbevanCRMHelper2
    {


        /// <summary>
        /// One implementation shared by every caller of this static class; it stays null until
        /// SetService runs, and a later SetService call replaces it for everyone.
        /// </summary>
        public static IPelbevanCRMHelper _currentService;

        public static void SetService(IPelbevanCRMHelper service)
        {
            _currentService = service;
        }

        /// <summary>
        /// Throws InvalidOperationException instead of returning null, so a missing SetService call
        /// shows up at the first use rather than as a null reference later on.
        /// </summary>
        public static IPelbevanCRMHelper GetService()
        {
            if (_currentService == null)
            {
                throw new InvalidOperationException("Service not set. Please set the service using SetService method.");
            }
            return _currentService;
        }

        /// <summary>Strip non-digits for matching leads.mobile / lead form to customers.MobNo.</summary>
        private static string NormalizeLeadMobileDigits(string mobile)
        {
            // Null, empty and whitespace input all give "", which callers read as "no number":
            // IsLeadMobileTakenAsync then returns false and FindCustomerForLead returns null.
            if (string.IsNullOrWhiteSpace(mobile)) return "";
            // Keeps only digit characters and drops everything else, so "+91 (98) 765-4321"
            // becomes "91987654321".
            return new string(mobile.Where(char.IsDigit).ToArray());
        }

        /// <summary>MySQL expression: digits-only Mobile from leads.moredetails.</summary>
        private static string LeadMobileDigitsSqlExpr()
        {
            // MySQL form of the digit rule: it removes spaces, hyphens, parentheses and plus signs
            // from the stored Mobile, so "+91 98765-43210" compares as "919876543210". Any other
            // character stays in place, and a lead with no Mobile gives '' through COALESCE.
            return
                "REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(COALESCE(`moredetails`->>'$.Mobile',''),' ',''),'-',''),'(',''),')',''),'+','')";
        }

        /// <summary>Lead row id used to link the customer's moredetails.</summary>
        private static async Task<string> ResolveLeadRowIdForCustomerAsync(LeadsModel leads)
        {
            // An edited lead already knows its own row id, so no query is needed; the id is
            // trimmed to match the form of the values returned by the queries below.
            if (leads.editing && !string.IsNullOrWhiteSpace(leads.idx))
                return leads.idx.Trim();
            var digits = NormalizeLeadMobileDigits(leads.Mobile);
            if (digits.Length > 0)
            {
                // The digits string holds only digit characters, so it is placed in the SQL text
                // directly; ORDER BY id DESC with LIMIT 1 picks the newest lead when several share
                // the number.
                var sql =
                    $"SELECT CAST(`id` AS CHAR) FROM `leads` WHERE {LeadMobileDigitsSqlExpr()} = '{digits}' ORDER BY `id` DESC LIMIT 1;";
                var sqlAns = await PelbeVanDb.MySQLStringAsync(sql); // uses default of "" as second arg
                if (!string.IsNullOrWhiteSpace(sqlAns))
                    return sqlAns.Trim();
            }
            // Last resort: exact string match
            var exactSql =
                "SELECT CAST(`id` AS CHAR) FROM `leads` WHERE COALESCE(`moredetails`->>'$.Mobile', '') = '" +
                PelbeVanDb.MEs(leads.Mobile ?? "") + "' ORDER BY `id` DESC LIMIT 1;";
            // Reached when the lead mobile has no digits or when no row matched by digits; the raw
            // Mobile text is escaped with MEs and compared exactly as stored. An empty answer
            // gives "", which leaves the customer's moredetails without a lead id.
            var exactAns = await PelbeVanDb.MySQLStringAsync(exactSql);
            return string.IsNullOrWhiteSpace(exactAns) ? "" : exactAns.Trim();
        }

        /// <summary>
        /// Country and State must both be set; otherwise the customer details and StateCode are
        /// left as they are. Countries are matched by name ignoring case, all their state lists are
        /// joined, and the first state whose name matches gives the code. SaveLeads calls this
        /// before copying leads.StateCode into the customer, so the looked-up code reaches the
        /// customer record; with no match the earlier StateCode stays.
        /// </summary>
        private static void ApplyLeadStateToCustomerMore(LeadsModel leads, CusMoreLis more)
        {
            if (string.IsNullOrEmpty(leads.Country) || string.IsNullOrEmpty(leads.State))
                return;
            more.cusmores.State = leads.State;
            more.cusmores.Country = leads.Country;
            var state = PelbevanPref._govRules.countryCode.countryList
                .Where(x => string.Equals(x.country, leads.Country, StringComparison.OrdinalIgnoreCase))
                .SelectMany(x => x.list)
                .FirstOrDefault(y => string.Equals(y.name, leads.State, StringComparison.OrdinalIgnoreCase))
                ?.code;
            if (!string.IsNullOrEmpty(state))
                leads.StateCode = state;
        }

        /// <summary>
        /// Search order: first a customer whose moredetails.idx equals the lead row id, ignoring
        /// case; then a match on mobile digits. It reads CrmStatic._customerList as loaded, which
        /// is why SaveLeads reloads customers before calling it.
        /// </summary>
        private static CustomerModel FindCustomerForLead(CusMoreLis more, string leadMobile)
        {
            var customers = CrmStatic._customerList.AllCustomers;
            if (!string.IsNullOrWhiteSpace(more.idx))
            {
                var byMore = customers.FirstOrDefault(c =>
                    string.Equals(c.moredetails?.idx, more.idx, StringComparison.OrdinalIgnoreCase));
                // A match by idx that has no customer id is not accepted, and the search goes on
                // to the mobile rule.
                if (byMore != null && !string.IsNullOrEmpty(byMore.id))
                    return byMore;
            }

            var digits = NormalizeLeadMobileDigits(leadMobile);
            if (digits.Length == 0)
                return null;
            // The first customer in list order that passes wins. Digits must be equal, or, when
            // the lead has 7 or more digits, either number may end with the other: lead
            // "9876543210" matches customer "+91 98765 43210" (digits "919876543210"), and lead
            // "919876543210" matches customer "9876543210".
            return customers.FirstOrDefault(c =>
            {
                var cd = NormalizeLeadMobileDigits(c.MobNo);
                if (cd == digits)
                    return true;
                if (digits.Length >= 7 && cd.EndsWith(digits, StringComparison.Ordinal))
                    return true;
                if (digits.Length >= 7 && digits.EndsWith(cd, StringComparison.Ordinal))
                    return true;
                return false;
            });
        }

        /// <summary>Same digit rule as customers; pass current lead id when editing so it does not collide with itself.</summary>
        public static async Task<bool> IsLeadMobileTakenAsync(string mobile, string excludeLeadId = null)
        {
            // Uses the same digit rule as the customer match; a mobile with no digits never counts
            // as taken, so a lead without a number can always be saved.
            var digits = NormalizeLeadMobileDigits(mobile);
            if (digits.Length == 0)
                return false;
            string exclude = "";
            // When editing, the lead's own row is left out so that saving it again does not
            // collide with itself; the id is trimmed and escaped with MEs.
            if (!string.IsNullOrWhiteSpace(excludeLeadId))
                exclude = " AND `id` <> '" + PelbeVanDb.MEs(excludeLeadId.Trim()) + "'";
            var sql =
                $"SELECT CAST(`id` AS CHAR) FROM `leads` WHERE {LeadMobileDigitsSqlExpr()} = '{digits}'{exclude} LIMIT 1;";
            var ans = await PelbeVanDb.MySQLStringAsync(sql);
            // Any returned id means another lead already holds these digits; the row itself is not
            // used.
            return !string.IsNullOrWhiteSpace(ans);
        }

        /// <summary>
        /// Saves one lead and the records that hang off it. It returns false when the mobile is
        /// already used, when the linked customer cannot be saved or updated, or on any exception;
        /// it returns true only after every step has run. Each step writes on its own, so a later
        /// failure leaves the earlier writes in the database.
        /// </summary>
        public static async Task<bool> SaveLeads(LeadsModel _leads, CusMoreLis _more)
        {
            try
            {
                // idx is passed only in edit mode; a new lead has no row yet that could be
                // excluded.
                string excludeLeadIdForMobileCheck = _leads.editing ? _leads.idx : null;
                if (await IsLeadMobileTakenAsync(_leads.Mobile, excludeLeadIdForMobileCheck))
                {
                    MessageBox2.GetService().Alert(
                        "This number already exist",
                        "",
                        Constants.MessageType.Notification);
                    return false;
                }

                string _saveSql;
                var statusCheck = new List<string>();
                // The texts already in the history are collected so that saving the same lead
                // again does not add the same entry twice.
                if (_leads.StatusList?.Count > 0)
                {
                    foreach (var x in _leads.StatusList)
                        statusCheck.Add(x.Status);
                }

                var remarkCheck = new List<string>();
                if (_leads.RemarkList?.Count > 0)
                {
                    foreach (var x in _leads.RemarkList)
                        remarkCheck.Add(x.Remark);
                }

                // The Description text becomes a new remark only when no existing remark has
                // exactly that text. An empty RemarkDate defaults to today's date, and if
                // RemarkList is null the ?. skips the add without an error.
                if (!string.IsNullOrEmpty(_leads.Description) && !remarkCheck.Contains(_leads.Description))
                {
                    if (_leads.RemarkDate == "")
                        _leads.RemarkDate = DateTime.Now.ToString("yyyy-MM-dd");
                    _leads.RemarkList?.Add(new RemarkUpdates
                    {
                        date = _leads.RemarkDate,
                        Remark = _leads.Description,
                        time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        Sales_Agent = _leads.SalesAgent
                    });
                }

                // Status holds the status id and StatusName its display text; the entry stores
                // both, but the duplicate test compares StatusName with the texts already in the
                // history. An empty StatusDate defaults to today's date.
                if (!string.IsNullOrEmpty(_leads.Status) && !statusCheck.Contains(_leads.StatusName))
                {
                    if (_leads.StatusDate == "")
                        _leads.StatusDate = DateTime.Now.ToString("yyyy-MM-dd");
                    _leads.StatusList?.Add(new LeadsStatusUpdates
                    {
                        id = _leads.Status,
                        time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        Status = _leads.StatusName,
                        date = _leads.StatusDate,
                        Sales_AgentID = _leads.SalesAgent
                    });
                }

                var date = _leads.Date;
                // Formatting and parsing back drops fractions of a second, so a time of
                // 10:15:30.789 is stored as 10:15:30; the parsed value also no longer carries a
                // DateTimeKind. RemDate and InsDate get the same treatment only when they hold a
                // value.
                _leads.Date = DateTime.Parse(_leads.Date.ToString("yyyy-MM-dd HH:mm:ss"));
                if (_leads.RemDate.HasValue)
                    _leads.RemDate = DateTime.Parse(_leads.RemDate.Value.ToString("yyyy-MM-dd HH:mm:ss"));
                if (_leads.InsDate.HasValue)
                    _leads.InsDate = DateTime.Parse(_leads.InsDate.Value.ToString("yyyy-MM-dd HH:mm:ss"));

                // A new lead gets its id before it is serialized, so the id is written inside the
                // moredetails JSON.
                if (!_leads.editing)
                {
                    _leads.idx = await PelbeVanBaseLanes.NextIdAsync("leads");
                }

                if (!_leads.editing)
                {
                    // The creator falls back in order: the logged-in staff id, then the runtime
                    // login user id, then "".
                    if (string.IsNullOrEmpty(_leads.CreatedBy))
                    {
                        var staffId = PelbeVanHelper1.LoginStaffId();
                        _leads.CreatedBy = string.IsNullOrEmpty(staffId)
                            ? (Models.Sealed.PelbevanPref._runtime?.LoginData?.userId ?? "")
                            : staffId;
                    }
                    try
                    {
                        // Runs only for new leads and before serialization, so any change it makes
                        // to the lead is saved with it.
                        await LeadWorkflowHelper.ApplyOnCreateAsync(_leads);
                    }
                    catch
                    {
                        // Best-effort workflow; lead save must not fail because pipeline rules are missing.
                    }
                }

                var moredetails = Newtonsoft.Json.JsonConvert.SerializeObject(_leads, ZendeRixHelper.JsonSettings);
                if (!_leads.editing)
                {
                    // Insert and update differ only by editing; the update finds its row by the
                    // `id` column compared with idx, and both the JSON and the id pass through
                    // MEs.
                    _saveSql = " INSERT INTO leads (moredetails) VALUES ('" + PelbeVanDb.MEs(moredetails) + "')";
                }
                else
                {
                    _saveSql = $" UPDATE leads SET moredetails = '{PelbeVanDb.MEs(moredetails)}' WHERE `id` = '{PelbeVanDb.MEs(_leads.idx ?? "")}' ";
                }

                // Kept for WriteLeadFlag, which is told whether this save created the lead or
                // edited it.
                var leadWasEditing = _leads.editing;
                await PelbeVanDb.MySQLWorkAsync(_saveSql);

                MessageBox2.GetService().ShowS("Lead saved Successfully", "", 2);
                // The returned task is not awaited here, so the list reload runs alongside the
                // steps below.
                LoadLeadList();

                try
                {
                    // A failed notification is ignored so that it cannot turn a save that has
                    // already happened into a failure.
                    await TaskNotifyHelper.WriteLeadFlag(_leads.idx, leadWasEditing);
                }
                catch (Exception)
                {
                }

                // With Cust set the lead is mirrored into a customer record. Customers are
                // reloaded first so that FindCustomerForLead searches the current list, and
                // _more.idx is set to the lead row id before the search so that the idx match can
                // find a customer linked earlier.
                if (_leads.Cust)
                {
                    await CrmStatic._customerList.LoadCustomer();
                    _more.idx = await ResolveLeadRowIdForCustomerAsync(_leads);
                    ApplyLeadStateToCustomerMore(_leads, _more);
                    if (_leads.OtherDetailsCardShow)
                    {
                        // The DOB goes through a string and back, which drops fractions of a
                        // second; the personal fields are copied only while the other-details card
                        // is shown.
                        var formattedDOB = _leads.DOB.ToString("yyyy-MM-dd'T'HH:mm:ss");
                        _more.cusmores.dob = DateTime.Parse(formattedDOB);
                        _more.cusmores.Gender = _leads.Gender;
                        _more.cusmores.Age = _leads.Age;
                        _more.cusmores.Job = _leads.Profession;
                    }

                    _more.cusmores.email = _leads.Email;

                    // When no customer matches, an empty CustomerModel with no id is used, which
                    // sends the code into the create branch.
                    var customer = FindCustomerForLead(_more, _leads.Mobile) ?? new CustomerModel();

                    // create temporarily customer
                    CustomerModel _tempCustomer = new CustomerModel();
                    // Both branches copy the same lead fields; the update branch also keeps the
                    // existing customer's id and SlNo so that the existing row is changed.
                    if (string.IsNullOrEmpty(customer.id))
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
                            // lastcus records the id the customer holds after SaveCustomer has
                            // returned true.
                            SettingsModel._PelbevanSet.lastcus = _tempCustomer.id;
                            MessageBox2.GetService().ShowS($"{_tempCustomer.Name} is added", "", 2);
                        }
                        else
                        {
                            MessageBox2.GetService().Alert(_tempCustomer.Name + " is failed to add.", "Something went wrong!", Constants.MessageType.Notification);
                            // Returning false here leaves the lead row saved above in place; only
                            // the customer step failed.
                            return false;
                        }
                    }
                    else
                    {
                        _tempCustomer.id = customer.id;
                        _tempCustomer.SlNo = customer.SlNo;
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
                            MessageBox2.GetService().ShowS($"{_tempCustomer.Name} is updated", "", 2);
                        }
                        else
                        {
                            MessageBox2.GetService().Alert(_tempCustomer.Name + " is failed to update.", "Something went wrong!", Constants.MessageType.Notification);
                            return false;
                        }
                    }
                }

                // With Agent set, a reference row is written to the agent table. A fresh
                // ReferenceModel is built here, so its idx and editing start at whatever its
                // constructor sets; an empty idx is filled from the AccNo voucher number with its
                // prefix and suffix applied.
                if (_leads.Agent)
                {
                    string newLeadingStaffIdx = "";

                    AgentModel.ReferenceModel _reference = new AgentModel.ReferenceModel();
                    if (_reference.idx == "")
                    {
                        _reference.idx = newLeadingStaffIdx = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.AccNo, await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.AccNo, true));
                    }



                    string moredetails3 = JsonConvert.SerializeObject(_reference, ZendeRixHelper.JsonSettings);
                    if (!_reference.editing)
                        await PelbeVanDb.MySQLWorkAsync("INSERT INTO agent (moredetails) VALUES('" + PelbeVanDb.MEs(moredetails3) +
                                        "')", "Referer Details Added");
                    else
                    {
                        // The update finds its agent row by the idx inside moredetails, not by the
                        // `id` column.
                        newLeadingStaffIdx = _reference.idx;
                        await PelbeVanDb.MySQLWorkAsync($"UPDATE `agent` SET `moredetails` = '{PelbeVanDb.MEs(moredetails3)}' " +
                                        $"WHERE `moredetails`->>'$.idx' = '{PelbeVanDb.MEs(newLeadingStaffIdx ?? "")}' ", "Referer Details Updated");
                        SettingsModel._PelbevanSet.lastcus = newLeadingStaffIdx;
                    }

                    // Set after both branches, so when Cust and Agent are both true the agent idx
                    // replaces the customer id stored in lastcus earlier.
                    SettingsModel._PelbevanSet.lastcus = newLeadingStaffIdx;

                }

                if (!string.IsNullOrEmpty(_leads.Profession))
                {
                    // The shared profession list is reread from pelbevan_pref rather than taken
                    // from the lead. If the stored value is missing or not valid JSON, the list
                    // starts empty and the upsert writes a one-item list.
                    _leads.ProfessionList.Clear();
                    // Professions are stored in pelbevan_pref with mode='ProfessionCatogery'.
                    var _professionJson = await PelbeVanDb.MySQLStringAsync(
                        "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'ProfessionCatogery'");
                    // When the stored value is not valid JSON, the list stays as cleared above; a
                    // JSON null also gives an empty list through the ?? fallback.
                    if (ZendeRixHelper.IsValidJson(_professionJson))
                    {
                        _leads.ProfessionList = JsonConvert.DeserializeObject<List<string>>(_professionJson)
                                                 ?? new List<string>();
                    }
                    // List Contains compares case-sensitively, so "Teacher" and "teacher" are both
                    // kept. The upsert writes the whole list back under its mode, and nothing is
                    // written when the profession is already there.
                    if (!_leads.ProfessionList.Contains(_leads.Profession))
                    {
                        _leads.ProfessionList.Add(_leads.Profession);
                        var profJson = JsonConvert.SerializeObject(_leads.ProfessionList, ZendeRixHelper.JsonSettings);
                        await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("ProfessionCatogery", PelbeVanDb.MEs(profJson)));
                    }
                }

                if (!string.IsNullOrEmpty(_leads.BisCat))
                {
                    _leads.BusinessCategory.Clear();
                    // Business categories: pelbevan_pref mode='BusinessCategory'.
                    var _bisJson = await PelbeVanDb.MySQLStringAsync(
                        "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'BusinessCategory'");
                    if (ZendeRixHelper.IsValidJson(_bisJson))
                    {
                        _leads.BusinessCategory = JsonConvert.DeserializeObject<List<string>>(_bisJson)
                                                  ?? new List<string>();
                    }
                    // Same rule as for professions: a case-sensitive check, and the full list is
                    // upserted only when a new category was added.
                    if (!_leads.BusinessCategory.Contains(_leads.BisCat))
                    {
                        _leads.BusinessCategory.Add(_leads.BisCat);
                        var bisJson = JsonConvert.SerializeObject(_leads.BusinessCategory, ZendeRixHelper.JsonSettings);
                        await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("BusinessCategory", PelbeVanDb.MEs(bisJson)));
                    }
                }


                // Runs only after every field of the lead has been used above; the shared lead
                // list is then reloaded through CrmStatic._leadList.
                _leads.Dispose();
                CrmStatic._leadList.LoadLead();
                return true;
            }
            catch (Exception e)
            {
                // Any failure is shown through Debug and reported as false; writes made before the
                // exception are not undone.
                MessageBox2.GetService().Debug(e.Message);
                return false;
            }
        }


        /// <summary>
        /// Adds to ComplaintMain every complaint dated within the chosen range, leaving out rows
        /// whose RecordType is TicketDesk. This method does not clear ComplaintMain first.
        /// </summary>
        public static async Task ShowDatagrdCompliantReport(ComplaintReportVM ComplaintMain)
        {
            try
            {
                // Both bounds are dates in yyyy-MM-dd form and BETWEEN includes them, so a range
                // from 2024-01-01 to 2024-01-31 also returns complaints dated on the 31st.
                var _where = $" (Date BETWEEN '{ComplaintMain.Datefrom.ToString("yyyy-MM-dd")}' AND '{ComplaintMain.Dateto.ToString("yyyy-MM-dd")}') ";

                // The inner query turns moredetails Date into a yyyy-MM-dd column named Date, so
                // the outer WHERE and ORDER BY work on that column. A missing RecordType counts as
                // '' through COALESCE and is kept.
                var _sql = "SELECT * FROM(SELECT *, DATE_FORMAT(moredetails->>'$.Date','%Y-%m-%d') AS 'Date' FROM complaints WHERE COALESCE(moredetails->>'$.RecordType','') != 'TicketDesk')x WHERE " + _where + " ORDER BY Date ";

                // A null moredetails is read as "{}", which gives a complaint with default values
                // instead of a skipped row.
                await foreach (var payload in PelbeVanDb.MySQLStreamAsync(_sql, r => r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails")))
                {
                    var cust = JsonConvert.DeserializeObject<vmCustomerComplaints>(payload)
                               ?? new vmCustomerComplaints();
                    ComplaintMain.AddComplaints(cust.ShallowCopy());
                }

            }
            catch (System.Exception e)
            {
                MessageBox2.GetService().ShowI(e.Message, "error");
            }
        }




        /// <summary>
        /// Declared async void, so callers cannot await it or see its exceptions; errors inside the
        /// try are shown in a dialog. Nothing happens unless the user answers Yes.
        /// </summary>
        public static async void DeleteLead(string id, System.Action callback = null)
        {
            var confirm = await MessageBox2.GetService().ShowMD("Are you sure want delete this?", "Confirm Deletion");
            if (confirm == MessageBoxResult.Yes)
            {
                try
                {
                    // Delete the lead record
                    await PelbeVanDb.MySQLWorkAsync("Delete FROM `leads` WHERE `id`='" + PelbeVanDb.MEs(id ?? "") + "';", "Deleted");

                    // Trigger the callback if provided
                    callback?.Invoke();

                }
                catch (Exception e)
                {
                    await MessageBox2.GetService().ShowMD(e.Message);
                }
            }
        }

        /// <summary>
        /// Employees and staff logins are loaded first because the name map below is built from
        /// PelbevanPref._hrmModel.
        /// </summary>
        public static async Task LoadLeadList()
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            await HrmStatic._staffLoginList.LoadStaffLoginDetails();

            string _where = "";
            // With LeadsViewPower set, only leads where the logged-in staff member is leading
            // staff, assignee or sales agent are listed; when no staff id is logged in, the filter
            // stays empty and all leads are listed.
            if (PelbevanPref._accessLimit.CRM.LeadsViewPower)
            {
                var me = PelbeVanHelper1.LoginStaffId();
                if (!string.IsNullOrEmpty(me))
                {
                    _where = $"WHERE (COALESCE(moredetails->>'$.LeadingStaff','')='{me}' OR COALESCE(moredetails->>'$.AssignedTo','')='{me}' OR COALESCE(moredetails->>'$.SalesAgent','')='{me}')";
                }
            }
            var _sql = @"SELECT CAST(id AS CHAR) AS 'id',
                COALESCE(moredetails->>'$.CompanyName', '') AS 'CompanyName',
                COALESCE(moredetails->>'$.Mobile', '') AS 'Mobile',
                COALESCE(moredetails->>'$.FullName', '') AS 'Customer',
                COALESCE(moredetails->>'$.Address', '') AS 'Address',
                COALESCE(moredetails->>'$.SalesAgent', '') AS 'SalesAgent',
                COALESCE(moredetails->>'$.LeadingStaff', '') AS 'LeadingStaff',
                COALESCE(moredetails->>'$.AssignedTo', '') AS 'AssignedTo',
                COALESCE(moredetails->>'$.CreatedBy', '') AS 'CreatedBy'
                FROM leads " + _where + ";";

            // Each staff member is keyed by both id and id_staff_reg, ignoring case; FullName is
            // preferred over FirstName, and staff with neither name are skipped. EmployeeList
            // comes before ActiveEmployeeList and the first name stored for a key is kept.
            var staffMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var staffList = PelbevanPref._hrmModel?.EmployeeList;
            foreach (var s in (staffList ?? Enumerable.Empty<HrmModel.StaffDb>())
                .Concat(PelbevanPref._hrmModel?.ActiveEmployeeList ?? Enumerable.Empty<HrmModel.StaffDb>()))
            {
                var name = !string.IsNullOrWhiteSpace(s.FullName) ? s.FullName : s.FirstName;
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (!string.IsNullOrWhiteSpace(s.id) && !staffMap.ContainsKey(s.id))
                    staffMap[s.id] = name;
                if (!string.IsNullOrWhiteSpace(s.id_staff_reg) && !staffMap.ContainsKey(s.id_staff_reg))
                    staffMap[s.id_staff_reg] = name;
            }

            // The shared list is emptied before streaming, so it holds only the rows of this load.
            CrmStatic._leadList.leadList?.Clear();
            await foreach (var leadBasicInfo in PelbeVanDb.MySQLStreamAsync(_sql, r => new Models.Sealed.CrmClasses.LeadBasicInfoModel
            {
                Id = r["id"] is DBNull ? "" : r["id"].ToString() ?? "",
                Mobile = r["Mobile"] is DBNull ? "" : r["Mobile"].ToString() ?? "",
                FullName = r["Customer"] is DBNull ? "" : r["Customer"].ToString() ?? "",
                CompanyName = r["CompanyName"] is DBNull ? "" : r["CompanyName"].ToString() ?? "",
                Address = r["Address"] is DBNull ? "" : r["Address"].ToString() ?? "",
                SalesAgent = r["SalesAgent"] is DBNull ? "" : r["SalesAgent"].ToString() ?? "",
                LeadingStaff = r["LeadingStaff"] is DBNull ? "" : r["LeadingStaff"].ToString() ?? "",
                AssignedTo = r["AssignedTo"] is DBNull ? "" : r["AssignedTo"].ToString() ?? "",
                CreatedBy = r["CreatedBy"] is DBNull ? "" : r["CreatedBy"].ToString() ?? ""
            }))
            {
                // Ids that are found in the map show the staff name; ids that are not found, or
                // that map to a blank name, are shown as the raw id. The raw ids are kept in the
                // *Id fields next to the names.
                var salesName = !string.IsNullOrEmpty(leadBasicInfo.SalesAgent) &&
                                staffMap.TryGetValue(leadBasicInfo.SalesAgent, out var sName) && !string.IsNullOrWhiteSpace(sName)
                    ? sName
                    : leadBasicInfo.SalesAgent;
                var leadingName = !string.IsNullOrEmpty(leadBasicInfo.LeadingStaff) &&
                                  staffMap.TryGetValue(leadBasicInfo.LeadingStaff, out var lsName) && !string.IsNullOrWhiteSpace(lsName)
                    ? lsName
                    : leadBasicInfo.LeadingStaff;
                var assignedToName = !string.IsNullOrEmpty(leadBasicInfo.AssignedTo) &&
                                     staffMap.TryGetValue(leadBasicInfo.AssignedTo, out var assName) && !string.IsNullOrWhiteSpace(assName)
                    ? assName
                    : leadBasicInfo.AssignedTo;
                var basic = new LeadsSearchModel
                {
                    Id = leadBasicInfo.Id,
                    Address = leadBasicInfo.Address,
                    FullName = leadBasicInfo.FullName,
                    CompanyName = leadBasicInfo.CompanyName,
                    SalesAgentId = leadBasicInfo.SalesAgent,
                    SalesAgent = salesName,
                    LeadingStaffId = leadBasicInfo.LeadingStaff,
                    LeadingStaff = leadingName,
                    AssignedToId = leadBasicInfo.AssignedTo,
                    AssignedTo = assignedToName,
                    CreatedBy = leadBasicInfo.CreatedBy,
                    Mobile = leadBasicInfo.Mobile
                };
                CrmStatic._leadList.ListLeadAdd(basic.ShallowCopy());
            }
        }

        /// <summary>
        /// Reads a comma-separated file with quoted fields into dtExcel: the first line becomes the
        /// column names and each later line becomes one row. An empty file makes ReadFields return
        /// null for the headers, and a line with more fields than there are headers makes Rows.Add
        /// throw; both land in the catch and are shown.
        /// </summary>
        private static void GetDataTableFromCSVFile(MainClass _mainClass, string csv_file_path)
        {
            string _seperator = ",";
            _mainClass.dtExcel.Clear();
            try
            {
                //Execute a loop over the rows.
                using (Microsoft.VisualBasic.FileIO.TextFieldParser parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(csv_file_path))
                {
                    parser.SetDelimiters(new string[] {_seperator});
                    parser.HasFieldsEnclosedInQuotes = true;

                    //Set column names            
                    string[] headers = parser.ReadFields();
                    foreach (string header in headers)
                    {
                        // Column names come straight from the header line; a repeated header name
                        // makes Columns.Add throw.
                        DataColumn dc = new DataColumn(header);
                        dc.AllowDBNull = true;
                        _mainClass.dtExcel.Columns.Add(dc);
                    }
                    while (!parser.EndOfData)
                    {
                        //Process row
                        string[] fields = parser.ReadFields();
                        for (int i = 0; i < fields.Length; i++)
                        {
                            if (fields[i] == string.Empty) fields[i] = string.Empty;
                            if (fields[0].Contains("Disclaimer")) continue;
                            if (String.IsNullOrEmpty(fields[0])) continue;
                        }

                        _mainClass.dtExcel.Rows.Add(fields);

                    }
                }
            }
            catch (Exception e)
            {
                MessageBox2.GetService().ShowMD(e.ToString(), "Pics: Document Upload");
            }

        }

        public static async Task AssignExcelCols(MainClass _mainClass)
        {
            // Works on the dtExcel filled earlier; with a null table or no rows it shows a notice
            // and leaves cols empty.
            _mainClass.cols.Clear();
            if (_mainClass.dtExcel == null)
            {
            MessageBox2.GetService().ShowN("Invalid file");
                return;
            }

            if (_mainClass.dtExcel.Rows.Count == 0)
            {
            MessageBox2.GetService().ShowN("No rows in excel");
                return;
            }

            const string _sql = "SHOW COLUMNS FROM leads ";
            _mainClass.mdDbCols.Clear();
            // SHOW COLUMNS lists the columns of the leads table, so a sheet header can only map to
            // a real leads column.
            await foreach (var dbCol in PelbeVanDb.MySQLStreamAsync(_sql, r => new dbCols
            {
                Field = r.GetString("Field"),
                Type = r.GetString("Type"),
                Null = r.GetString("Null"),
                Key = r.GetString("Key"),
                Extra = r.GetString("Extra")
            }))
            {
                _mainClass.mdDbCols.Add(dbCol);
            }

            // Keys are lower-cased so that headers match regardless of case, while the value keeps
            // the column's real spelling: a header "MOREDETAILS" maps to "moredetails".
            var dbColumnsMap = _mainClass.mdDbCols.ToDictionary(x => x.Field.ToLower(), x => x.Field);

            _mainClass.cols.Clear();
            foreach (DataColumn col in _mainClass.dtExcel.Columns)
            {
                // A header with no matching column is kept with dbCol "", so every sheet column
                // has an entry in cols.
                _ = dbColumnsMap.TryGetValue(col.ColumnName.ToLower(), out var dbFieldName);
                _mainClass.cols.Add(
                    new excelCols
                    {
                        fileCol = col.ColumnName,
                        dbCol = dbFieldName ?? string.Empty
                    });
            }
        }

        /// <summary>
        /// Turns each row of dtExcel into a new lead insert, using the header mapping built by
        /// AssignExcelCols. Exceptions are not caught here, so a bad row stops the loop with
        /// earlier rows already inserted, and the error goes to the caller.
        /// </summary>
        public static async Task ExcelToLeads(MainClass _mainClass)
        {
            var _statusCheck = new List<string>();
            // Statuses are loaded first so that the text of each row can be checked against the
            // statuses that already exist.
            await PelbevanPref._leadStatusList.LoadLeadStatus();
            foreach (DataRow row in _mainClass.dtExcel.Rows)
            {
                LeadsModel leads = new LeadsModel();
                var _leadsList = new List<LeadsModel>();

                foreach (var col in _mainClass.cols)
                {
                    var fileCol = col.fileCol;
                    var dbCol = col.dbCol;

                    // A column mapped to moredetails turns every non-null cell of the row into a
                    // JSON property named after its header, then into a LeadsModel. This replaces
                    // any properties set by columns handled before it.
                    if (dbCol.ToLower() == "moredetails")
                    {
                        JObject _moreP = new JObject();

                        foreach (DataColumn _dc in row.Table.Columns)
                        {
                            if (row[_dc] != DBNull.Value)
                                _moreP[_dc.ColumnName] = row[_dc].ToString();
                        }

                        leads = _moreP.ToObject<LeadsModel>() ?? new LeadsModel();
                        // The cell of the moredetails column is read as the lead date; the time of
                        // day is dropped, and an unparseable cell keeps the date from the model.
                        leads.Date = DateTime.TryParse(row[fileCol].ToString(), out var _cellDate)
                            ? DateTime.Parse(_cellDate.ToString("yyyy-MM-dd"))
                            : leads.Date;
                    }
                    else
                    {
                        // Other columns set the LeadsModel property whose name equals the leads
                        // column name, matching case exactly, after Convert.ChangeType to the
                        // property type; a value that cannot be converted throws.
                        var prop = typeof(LeadsModel).GetProperty(dbCol);
                        if (prop != null && row.Table.Columns.Contains(fileCol))
                        {
                            var value = row[fileCol];
                            if (value != null && value != DBNull.Value)
                                prop.SetValue(leads, Convert.ChangeType(value, prop.PropertyType));
                        }
                    }
                }
                var _toModel = leads.ShallowCopy();
                _leadsList.Add(_toModel);
                // A status text is added only once per import (case-sensitive list) and only when
                // no loaded status has the same name ignoring case. The new entry takes the
                // current highest Order value, and the status list is reloaded so that later rows
                // and the lookup below see it.
                if (!string.IsNullOrEmpty(leads.Status) && !_statusCheck.Contains(leads.Status)
                    && !PelbevanPref._leadStatusList.LeadsData.Any(x => string.Equals(x.StatusAdd, leads.Status, StringComparison.OrdinalIgnoreCase)))
                {
                    var _addStatus = new AddStatus();
                    _statusCheck.Add(leads.Status);
                    var _maxOrder =
                            await PelbeVanDb.MySQLStringAsync(
                                "SELECT COALESCE(MAX(COALESCE(`moredetails`->>'$.Order',0)),0) FROM pelbevan_pref WHERE `mode`='LeadStatus';");
                    _addStatus.Order = ZendeRixHelper.ConvertToInt(_maxOrder);

                    _addStatus.StatusAdd = leads.Status;

                    string statusJson = JsonConvert.SerializeObject(_addStatus);
                    await PelbeVanDb.MySQLWorkAsync("INSERT INTO pelbevan_pref (`mode`,`moredetails`) VALUES ('LeadStatus','"+ PelbeVanDb.MEs(statusJson) +
                                    "')");
                    _addStatus.Dispose();
                    await PelbevanPref._leadStatusList.LoadLeadStatus();
                }
                // Same business-category upsert as in SaveLeads, run once per imported row that
                // has a category.
                if (!string.IsNullOrEmpty(leads.BisCat))
                {
                    leads.BusinessCategory.Clear();
                    // Business categories: pelbevan_pref mode='BusinessCategory'.
                    var _bisJson = await PelbeVanDb.MySQLStringAsync(
                        "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'BusinessCategory'");
                    if (ZendeRixHelper.IsValidJson(_bisJson))
                    {
                        leads.BusinessCategory = JsonConvert.DeserializeObject<List<string>>(_bisJson)
                                                 ?? new List<string>();
                    }
                    if (!leads.BusinessCategory.Contains(leads.BisCat))
                    {
                        leads.BusinessCategory.Add(leads.BisCat);
                        var bisJson = JsonConvert.SerializeObject(leads.BusinessCategory, ZendeRixHelper.JsonSettings);
                        await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("BusinessCategory", PelbeVanDb.MEs(bisJson)));
                    }
                }
                // idd and idx both receive the new id before serialization, so it is stored inside
                // the JSON.
                leads.idd = leads.idx = await PelbeVanBaseLanes.NextIdAsync("leads");

                if (!string.IsNullOrEmpty(leads.Status))
                {
                    // Each status name is compared with leads.Stat ignoring case; Status becomes
                    // the idx of the first match, or "" when none matches. A history entry is then
                    // added with that value as both id and Status and the row date.
                    leads.Status = PelbevanPref._leadStatusList.LeadsData
                        .Any(x => x.StatusAdd.ToLower() == leads.Stat.ToLower())
                        ? PelbevanPref._leadStatusList.LeadsData
                            .Where(x => x.StatusAdd.ToLower() == leads.Stat.ToLower())
                            .First().idx
                        : "";
                    leads.StatusList.Add(new LeadsStatusUpdates
                    {
                        date = leads.Date.ToString("yyyy-MM-dd"),
                        id = leads.Status,
                        Status = leads.Status
                    });

                }
                // Convert ViewModel → JSON
                string moredetails = JsonConvert.SerializeObject(leads, ZendeRixHelper.JsonSettings);

                // Insert JSON into DB
                await PelbeVanDb.MySQLWorkAsync("INSERT INTO `leads` (`moredetails`) VALUES ('"+ PelbeVanDb.MEs(moredetails) +
                                "')");
            }

            // Shown once after the loop has gone through every row.
            MessageBox2.GetService().ShowS("Successfully Uploaded");
        }

        public static async void LeadsExcelUpload()
        {
            try
            {
                MainClass _mainClass = new MainClass();
                // Order matters: ExcelUpload receives the MainClass first, AssignExcelCols then
                // maps headers to columns, and ExcelToLeads writes the rows. Any exception from
                // these steps is shown as an error message.
                PelbevanCRMHelper2.ExcelUpload(_mainClass);
                await PelbevanCRMHelper2.AssignExcelCols(_mainClass);
                await PelbevanCRMHelper2.ExcelToLeads(_mainClass);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }

        /// <summary>
        /// ProgressBar acts as a running flag: when a search is already running the call returns at
        /// once, and every path that gets past the try sets it back to false.
        /// </summary>
        public static async Task LeadingSearch(LeadsReportVM leadsReport)
        {
            if (!leadsReport.ProgressBar)
            {
                leadsReport.ProgressBar = true;
                leadsReport.Dispose();
                var _power = "";
                try
                {
                    leadsReport.ProgressBar = true;
                    // Matches the stored Mobile text exactly, not by digits as in the save check,
                    // so "+91 98765" and "9198765" do not match each other here.
                    if (!String.IsNullOrEmpty(leadsReport.ReportSearch.Mobile))
                    {
                        var _Load = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM leads WHERE COALESCE(moredetails->>'$.Mobile', '') = '" + PelbeVanDb.MEs(leadsReport.ReportSearch.Mobile) + "' ");
                        if (ZendeRixHelper.IsValidJson(_Load))
                        {
                            leadsReport.Leadsx = (JsonConvert.DeserializeObject<LeadsModel>(_Load) ?? new LeadsModel()).ShallowCopy();

                        }
                        leadsReport.InputChange();
                    }
                    // Limits the report to leads where the logged-in staff member is leading
                    // staff, assignee or sales agent.
                    if (PelbevanPref._accessLimit.CRM.LeadsViewPower)
                    {
                        _power = $" AND (COALESCE(moredetails->>'$.LeadingStaff', '') = '{PelbeVanHelper1.LoginStaffId()}'" +
                            $" OR COALESCE(moredetails->>'$.AssignedTo', '') = '{PelbeVanHelper1.LoginStaffId()}'" +
                            $" OR COALESCE(moredetails->>'$.SalesAgent', '') = '{PelbeVanHelper1.LoginStaffId()}')";
                    }

                    if (!String.IsNullOrEmpty(leadsReport.ReportSearch.Mobile))
                    {
                        var _Load = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM leads WHERE COALESCE(moredetails->>'$.Mobile', '') = '" + PelbeVanDb.MEs(leadsReport.ReportSearch.Mobile) + "' ");
                        if (ZendeRixHelper.IsValidJson(_Load))
                        {
                            leadsReport.Leadsx = (JsonConvert.DeserializeObject<LeadsModel>(_Load) ?? new LeadsModel()).ShallowCopy();
                        }
                        leadsReport.InputChange();
                    }

                    // WHERE 1=1 lets each filter below be added with AND; each filter is added
                    // only when its search field is set, and the category "All" adds no filter.
                    string _sql = $@"
                 SELECT * FROM leads WHERE 1=1 " + _power;


                    if (!string.IsNullOrEmpty(leadsReport.ReportSearch.AssignedTo))
                        _sql += " AND COALESCE(moredetails->>'$.AssignedTo', '') = '" + PelbeVanDb.MEs(leadsReport.ReportSearch.AssignedTo) + "'";
                    if (!string.IsNullOrEmpty(leadsReport.ReportSearch.LeadingStaff))
                        _sql += " AND COALESCE(moredetails->>'$.LeadingStaff', '') = '" + PelbeVanDb.MEs(leadsReport.ReportSearch.LeadingStaff) + "'";
                    if (!string.IsNullOrEmpty(leadsReport.ReportSearch.SalesAgent))
                        _sql += " AND COALESCE(moredetails->>'$.SalesAgent', '') = '" + PelbeVanDb.MEs(leadsReport.ReportSearch.SalesAgent) + "'";
                    if (!string.IsNullOrEmpty(leadsReport.ReportSearch.Status))
                        _sql += " AND COALESCE(moredetails->>'$.Status', '') = '" + PelbeVanDb.MEs(leadsReport.ReportSearch.Status) + "'";
                    if (!string.IsNullOrEmpty(leadsReport.ReportSearch.BusinessCategory) && leadsReport.ReportSearch.BusinessCategory != "All")
                        _sql += " AND COALESCE(moredetails->>'$.BisCat', '') = '" + PelbeVanDb.MEs(leadsReport.ReportSearch.BusinessCategory) + "'";
                    // Cust is stored as a JSON boolean, so ->> gives the text 'true' for a
                    // customer lead; a missing Cust counts as 'false'.
                    if (leadsReport.ReportSearch.Customer)
                        _sql += " AND COALESCE(moredetails->>'$.Cust', 'false') = 'true'";

                    var slno = 1;
                    // The count used for the progress step is of leads whose Mobile equals the
                    // search mobile, or "" when none is given. The step uses integer division: 3
                    // such leads give 100 / 3 = 33, and with no match the step is left unchanged.
                    var _load = await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM leads WHERE  COALESCE(moredetails->>'$.Mobile', '') = '" + PelbeVanDb.MEs(leadsReport.ReportSearch.Mobile ?? "") + "'");
                    if (ZendeRixHelper.ConvertToInt(_load) > 0)
                    {
                        leadsReport.ProgressStep = 100 / ZendeRixHelper.ConvertToInt(_load);
                    }
                    await foreach (var _lead in PelbeVanDb.MySQLStreamAsync(_sql, reader =>
                    {
                        var _model = JsonConvert.DeserializeObject<LeadsModel>(reader.IsDBNull("moredetails") ? "{}" : reader.GetString("moredetails")) ?? new LeadsModel();
                        // Serial numbers start at 1 and are assigned in the order the rows are
                        // streamed.
                        _model.slno = slno++;
                        return _model.ShallowCopy();
                    }))
                    {
                        leadsReport.ProgressPerc += leadsReport.ProgressStep;
                        leadsReport.AddLeadsList(_lead);

                    }
                    leadsReport.ProgressBar = false;
                    leadsReport.InputChange();
                }
                catch (System.Exception e)
                {
                    leadsReport.ProgressBar = false;
                    MessageBox2.GetService().ShowE(e.Message);
                }
            }
        }

        public static async Task SelectMobList(LeadsModel _leads, string mobno)
        {
            string _where = "";
            // An empty number returns at once without a dialog; any other value goes into the lead
            // before the user is asked.
            if (mobno == "") return;
            _leads.Mobile = mobno;
            var result = await MessageBox2.GetService().ShowMD("Do you want to Update this lead", "This are already registered\n", MessageBoxButton.YesNoCancel);
            if (result == MessageBoxResult.Yes)
            {
                // The same own-leads restriction as in the list; with no staff id logged in, no
                // restriction is added.
                if (PelbevanPref._accessLimit.CRM.LeadsViewPower)
                {
                    var me = PelbeVanHelper1.LoginStaffId();
                    if (!string.IsNullOrEmpty(me))
                    {
                        _where = $" AND ( COALESCE(moredetails->>'$.LeadingStaff', '') = '{me}' " +
                                   $"OR COALESCE(moredetails->>'$.AssignedTo', '') = '{me}' " +
                                   $"OR COALESCE(moredetails->>'$.SalesAgent', '') = '{me}') ";
                    }
                    else
                    {
                        _where = "";
                    }
                }
                var _Load = await PelbeVanDb.MySQLStringAsync($@"SELECT moredetails FROM leads WHERE `moredetails`->>'$.Mobile' = '{PelbeVanDb.MEs(mobno ?? "")}' {_where};");
                _leads.Dispose();
                // Only a valid JSON result fills the lead and sets editing, so that the next
                // SaveLeads updates that row. An empty result, whether because of the access
                // filter or because there is no such lead, shows the no-access alert.
                if (ZendeRixHelper.IsValidJson(_Load))
                {
                    JsonConvert.PopulateObject(_Load, _leads);
                    _leads.editing = true;
                }
                else
                {
                    MessageBox2.GetService().Alert("You have no access edit this lead. Please contact administrator", "", Constants.MessageType.Notification);
                    _leads.Dispose();
                }
                _leads.LoadStaffList();
            }
            else if (result == MessageBoxResult.No)
            {
                // The No answer searches with LIKE '%number%', so any lead whose Mobile contains
                // the typed number matches.
                var _sql = @"SELECT CAST(id AS CHAR) AS 'id', moredetails->>'$.Mobile' AS 'Mobile' , moredetails->>'$.Email' AS 'Email', moredetails->>'$.FullName' AS 'FullName',
                    moredetails->> '$.CompanyName' AS 'CompanyName', moredetails->> '$.Address' AS 'Address' FROM `leads` WHERE moredetails->>'$.Mobile' LIKE '%" + PelbeVanDb.MEs(mobno ?? "") + "%' ;";

                await foreach (var leadInfo in PelbeVanDb.MySQLStreamAsync(_sql, r => new Models.Sealed.CrmClasses.LeadBasicInfoModel
                {
                    Id = r["id"] is DBNull ? "" : r["id"].ToString() ?? "",
                    Mobile = r["Mobile"] is DBNull ? "" : r["Mobile"].ToString() ?? "",
                    Email = r["Email"] is DBNull ? "" : r["Email"].ToString() ?? "",
                    FullName = r["FullName"] is DBNull ? "" : r["FullName"].ToString() ?? "",
                    CompanyName = r["CompanyName"] is DBNull ? "" : r["CompanyName"].ToString() ?? "",
                    Address = r["Address"] is DBNull ? "" : r["Address"].ToString() ?? ""
                }))
                {
                    // Each streamed row overwrites the same fields, so the last matching row is
                    // the one left in the lead.
                    _leads.FullName = leadInfo.FullName;
                    _leads.CompanyName = leadInfo.CompanyName;
                    _leads.Address = leadInfo.Address;
                    _leads.Mobile = leadInfo.Mobile;
                    _leads.Email = leadInfo.Email;
                    _leads.leadsviewPopup = false;
                }
                _leads.LoadStaffList();
            }
            else if (result == MessageBoxResult.Cancel)
            {
                await MessageBox2.GetService().ShowMD("sorry, this number was already used ");
                _leads.Mobile = "";
            }
            // Closes the popup for every answer, including ones other than Yes, No and Cancel.
            _leads.leadsviewPopup = false;
        }


        public static void ExcelUpload(MainClass _mainClass)
        {
        }



        /// <summary>
        /// A null lead leaves statusList untouched; otherwise the list is cleared and filled with
        /// that lead's status history.
        /// </summary>
        public static async Task LoadLeadStatusReport(LeadsReportVM reportModel, LeadsModel _leads)
        {
            if (_leads != null) {
                reportModel.statusList.Clear();
                var _phoneno = _leads.Mobile;
                // JSON_TABLE expands each lead's StatusList into one row per entry and joins it to
                // the LeadStatus row whose id matches the entry id, which gives the status name. A
                // moredetails that is not valid JSON yields no rows, and leads are matched by the
                // exact Mobile text.
                var sql= "SELECT * from(SELECT  `date1`,`time1`, STR_TO_DATE(l.MoreDetails->> '$.Date', '%d-%m-%Y') AS 'Date', STR_TO_DATE(l.moredetails->> '$.InsDate', '%d-%m-%Y') AS 'InsDate',\r\n                coalesce(l.moredetails->>'$.Mobile','') AS 'Mobile', STR_TO_DATE(l.moredetails->> '$.RemDate', '%d-%m-%Y') AS 'RemDate', s.moredetails->>'$.StatusAdd' AS 'status' FROM leads l,\r\n                JSON_TABLE( CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.StatusList' ELSE null END, '$[*]' COLUMNS(uid VARCHAR(20) PATH '$.id' ,`date1` VARCHAR(20) PATH '$.date',`time1` VARCHAR(20) PATH '$.time' ) ) j\r\n                LEFT JOIN pelbevan_pref s ON j.uid = s.id AND s.mode = 'LeadStatus')x WHERE Mobile = '"+ PelbeVanDb.MEs(_phoneno ?? "") + "' ";

                await foreach (var value in PelbeVanDb.MySQLStreamAsync(sql, r => new Models.Sealed.CrmClasses.LeadsStatus
                {
                    date = r.IsDBNull("date1") ? "" : r.GetString("date1"),
                    time = r.IsDBNull("time1") ? "" : r.GetString("time1"),
                    id = r.IsDBNull("status") ? "" : r.GetString("status")
                }))
                    {
                    var statusModel = new LeadsStatusUpdates
                    {
                        date = value.date,
                        time = value.time,
                        id = value.id
                    };
                    reportModel.AddStatus(statusModel);
                }
            }
        }


        public static async Task AttributeUpdated()
        {
            // The current time as epoch seconds from TimeToEpoch is written under mode
            // AttributesUpdate, replacing the earlier value through the upsert.
            int _timestamp = PelbeVanHelper1.TimeToEpoch(DateTime.Now);
            await PelbeVanDb.MySQLWorkAsync(
                PelbeVanDb.UpsertPelbevanPrefByMode(
                    "AttributesUpdate",
                    _timestamp.ToString()));

        }

        public PelbevanCRMHelper2() { }
    

        /// <summary>
        /// Saves a complaint from the complaints register: a new row when it has no id, else the
        /// row with its id. The whole complaint goes into moredetails; the customer, status and
        /// date also stand in their own columns for the list queries.
        /// </summary>
        public static async Task<bool> SaveComplaintRegister(vmCustomerComplaints complaint)
        {
            // A null complaint returns false without touching the database. The values are passed
            // as query parameters instead of being escaped into the SQL text, and the complaint is
            // serialized with Json.NET's default settings. On insert the @id value is not used,
            // and the Saved or Updated text is passed to MySQLWorkAsync with the statement.
            if (complaint == null) return false;
            var parameters = new Dictionary<string, object?>
            {
                ["@cust_id"] = complaint.cusid ?? "",
                ["@cust_name"] = complaint.Customer_names ?? "",
                ["@status"] = complaint.status ?? "",
                ["@dated"] = complaint.Date,
                ["@moredetails"] = JsonConvert.SerializeObject(complaint),
                ["@id"] = complaint.idx ?? ""
            };
            string sql = string.IsNullOrEmpty(complaint.idx)
                ? "INSERT INTO `complaints` (`cust_id`, `cust_name`, `status`, `dated`, `moredetails`) VALUES (@cust_id, @cust_name, @status, @dated, @moredetails);"
                : "UPDATE `complaints` SET `cust_id` = @cust_id, `cust_name` = @cust_name, `status` = @status, `dated` = @dated, `moredetails` = @moredetails WHERE `id` = @id;";
            return await PelbeVanDb.MySQLWorkAsync(sql, parameters, string.IsNullOrEmpty(complaint.idx) ? "Saved" : "Updated");
        }
}
}
