using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Stock;
using ZendeRix.VM;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.cs
{
    /// <summary>
    /// Item, stock-transfer and department windows.
    /// </summary>
    public interface IPelbeVanItemHelper
    {

        Task OpenInventoryView(string invId, PurchaseMode mode);
        /// <summary>
        /// This overload takes no arguments; the other takes an inventory id and a PurchaseMode.
        /// </summary>
        Task OpenPurchaseReturn();
        Task OpenPurchaseReturn(string invId, PurchaseMode mode);
        void OpenItemDetails();
        /// <summary>
        /// Overloaded: with no argument, or with an item uid.
        /// </summary>
        void OpenItemDetails(string uid);
        /// <summary>Download the item's thumbnail from `imageUrl` into
        /// the local cache; returns the local path or null.</summary>
        Task<string?> DownloadItemThumbnail(string imageUrl);
        /// <summary>
        /// Accepts any sequence and returns a List.
        /// </summary>
        Task<List<ItemsSearchLibrary>> MultiItemsSelect(IEnumerable<ItemsSearchLibrary> items);
        /// <summary>Stock Transfer — open the Location window for
        /// either the source or destination store.</summary>
        void OpenLocationWindow(StockTransferVM _vm, LocationWindowType WindowType);
        void AddNewDepartment(DepartmentVM VM);
        void AddNewMainCategory(DepartmentVM VM);
        void ShowBulkEditSettings(BulkItemEditVM vM);
        void ImageUploadOnFolder(ItemsMain _ItemMain);
        void ImageUploadOnGoogle(ItemsMain _ItemMain);
        void itemStatement(string uid);
        /// <summary>
        /// Overloaded to open either by uid string or from an already loaded ItemsMain.
        /// </summary>
        void OpenEditItem(string uidx);
        void OpenEditItem(ItemsMain _ItemMain);
        /// <summary>Open the alterations child's edit dialog.</summary>
        /// <param name="parentUid">The item whose alterations are edited.</param>
        /// <param name="child">The child to edit, or null for the whole group.</param>
        void OpenEditChild(string parentUid, CodeAdv? child);
        void OpenAddItem(ItemsType type);
        void OpenDamageadd(InvetoryModel.InvetoryList invetoryList);
        void OpenImportData();
    }
}
