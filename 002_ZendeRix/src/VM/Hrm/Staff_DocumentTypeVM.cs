/*
 * Adds a staff document type. AddBtn serializes this object, including the document fields
 * inherited from StaffDoucument, to JSON. It stores that JSON as a StaffDocumentType row in
 * pelbevan_pref and then calls closeaction.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Hrm;

public class Staff_DocumentTypeVM : StaffDoucument
{
    /// <summary>
    /// Set by the caller; when null, a successful add simply does not close anything.
    /// </summary>
    [JsonIgnore]
    public System.Action closeaction { get; set; }

    [JsonIgnore]
    public IAsyncCommand AddBtn => new RelayCommandAsync(obj => AddFn(obj), null);

    private async Task AddFn(object obj)
    {
            try
            {
                // An empty DocumentType shows a notice instead of saving.
                if (!string.IsNullOrEmpty(DocumentType))
                {
                    // Newtonsoft JsonIgnore keeps closeaction and AddBtn out of the stored JSON.
                    var itemName = JsonConvert.SerializeObject(this);
                    // When editing is true nothing is stored and the dialog stays open.
                    if (!editing)
                    {
                        await PelbeVanDb.MySQLWorkAsync(
                            "INSERT INTO pelbevan_pref (`mode`, `moredetails`) Values ('StaffDocumentType','"
                                + PelbeVanDb.MEs(itemName)
                                + "')",
                            "Document Type Added Successfully",
                            ""
                        );
                        closeaction?.Invoke();
                    }
                }
                else
                {
                    MessageBox2.GetService().ShowN("Please fill Document Type", "", 2);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Document Type add error", 2);
            }
        }

    public Staff_DocumentTypeVM() { }
}
