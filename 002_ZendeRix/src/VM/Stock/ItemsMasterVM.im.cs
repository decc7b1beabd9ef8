using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.Models;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// The item master view's commands over handlers that had none: save (and Ctrl+Enter), close,
    /// the new main category, the group price delete and the production lines.
    /// </summary>
    public partial class ItemsMasterVM
    {
        /// <summary>
        /// The form's Save: the item's rules and online sends (SaveItems, the save the form had), then the
        /// database (SaveSync); the view closes once the item is stored.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand SaveBtn => new RelayCommandAsync(async _ =>
        {
            if (await SaveItems() && await SaveSync())
                CloseFn?.Invoke();
        });

        [JsonIgnore]
        public ICommand CloseBtn => new RelayCommand(CloseClick);

        [JsonIgnore]
        public IAsyncCommand SubCatBtn => new RelayCommandAsync(SubCatClick);

        [JsonIgnore]
        public ICommand DltMultiPriceBtn => new RelayCommand(DltMultiPriceClick);

        [JsonIgnore]
        public ICommand PreprodAddBtn => new RelayCommand(preprodAddClick);

        [JsonIgnore]
        public ICommand AddbyprdBtn => new RelayCommand(AddbyprdClick);
    }
}
