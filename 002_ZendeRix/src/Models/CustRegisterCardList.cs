using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The saved customer register cards (pelbevan_pref rows of mode CustomerReg), shared through
    /// CrmStatic._CustRegisterList.
    /// </summary>
    public class CustRegisterCardList
    {
        public ObservableCollection<CustRegisterCard> Data { get; set; } = new();

        /// <summary>Reloads the saved cards after one was saved; rows whose JSON is invalid are skipped.</summary>
        public async Task CustRegisterUpdated()
        {
            var list = new List<CustRegisterCard>();
            await foreach (var json in PelbeVanDb.MySQLStreamAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = @mode;",
                r => r["moredetails"]?.ToString() ?? "", "", new Dictionary<string, object?> { ["@mode"] = "CustomerReg" }))
            {
                if (!ZendeRixHelper.IsValidJson(json)) continue;
                var card = JsonConvert.DeserializeObject<CustRegisterCard>(json);
                if (card != null) list.Add(card);
            }
            Data.Clear();
            foreach (var card in list) Data.Add(card);
        }
    }
}
