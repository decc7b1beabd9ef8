/*
 * Runs the RFID check-in history search and shows a progress bar while
 * PelbeVanInvoiceHelper.LoadChekinHIstory loads into this list model.
 */
using ZendeRix.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.cs;
using System.CodeDom.Compiler;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using ZendeRix.Constants;

namespace ZendeRix.VM.Services
{
    public class RFIDCheckinHistoryVM : InvoiceModelList
    {
        #region `Properties`

        private bool _PgrsBarVis;
        public bool PgrsBarVis
        {
            get => _PgrsBarVis;
            set
            {
                if (_PgrsBarVis == value) return;
                _PgrsBarVis = value;
                OnPropertyChanged(nameof(PgrsBarVis));
            }
        }

        #endregion

        #region `ICommand`

        [System.Text.Json.Serialization.JsonIgnore]
        public IAsyncCommand SearchBtn { get => new RelayCommandAsync(async _ => await SearchClick()); }

        #endregion

        #region `Methods`

        /// <summary>
        /// PgrsBarVis is set before the awaited load and cleared after it, and the helper receives
        /// this instance itself.
        /// </summary>
        private async Task SearchClick()
        {
            PgrsBarVis = true;
            await PelbeVanInvoiceHelper.LoadChekinHIstory(this);
            PgrsBarVis = false;
        }

        #endregion
    }
}
