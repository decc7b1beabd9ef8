/*
 * Saves a staff document type from this view model: the add command checks that DocumentType is
 * filled, serializes the whole object to JSON and, when not editing, inserts it as a
 * StaffDocumentType row in pelbevan_pref, then runs closeaction.
 */
using System.ComponentModel.Design;
using System.Reflection.Emit;
using System.Windows;
using System.Windows.Threading;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Interface;
using ZendeRix.Lib;
using ZendeRix.Models;
using static ZendeRix.cs.CountryCodesAndState;

namespace ZendeRix.VM.Hrm
{
    public class Staff_DocumentTypeVM: StaffDoucument
    {

        /// <summary>
        /// JsonIgnore keeps this callback out of the JSON that AddFn stores as moredetails.
        /// </summary>
        [JsonIgnore]
        public Action closeaction { get; set; }
        [JsonIgnore]
        public IAsyncCommand AddBtn { get { return new RelayCommandAsync(AddFn, null); } }

        private async Task AddFn(object obj)
        {
            try
            {
                if (!string.IsNullOrEmpty(DocumentType))
                {
                    string moredetails = JsonConvert.SerializeObject(this);
                    // When editing is true, there is no database call and closeaction does not
                    // run.
                    if (!editing)
                    {
                        await PelbeVanDb.MySQLWorkAsync("INSERT INTO pelbevan_pref (`mode`, `moredetails`) Values ('StaffDocumentType','" + PelbeVanDb.MEs(moredetails) + "')", "Document Type Added Successfully", "");
                        // Runs only after the awaited insert returns without throwing.
                        closeaction?.Invoke();
                    } 
                }
                else
                    MessageBox2.GetService().ShowN("Please fill Document Type", "", 2);
            }
            catch (Exception ex)
            {
                // Exceptions from serialization or the insert are shown here as an error message.
                MessageBox2.GetService().ShowE(ex.Message, "Document Type add error", 2);
            }
        }
    }
}
