using System.Collections.ObjectModel;

namespace ZendeRix.cs
{
    public interface IPelbeVanOnlineItemHelper
    {
        /// <summary>
        /// The uid is turned into Base64 text, returned as a string rather than bytes.
        /// </summary>
        string GetBase64ForUID(string uid);

        // Image and listing hand-offs PelbeVanOnlineItemHelper makes while it pushes one item to
        // an online store; the desktop front end holds the files.

        /// <summary>
        /// Local paths of the item's pictures, main picture first; a single "nofilefound" entry when
        /// the item has none.
        /// </summary>
        ObservableCollection<string> picturesounlinesave(string uid, bool tendimg = false);
        void PersistListTemplate(string uid, bool isTemplate);
        void PersistList(string uid, bool online);
        /// <summary>Stores the image details text ("json;uid") for the item.</summary>
        void SaveImgDetails(string imagedetails, string uid);
        void PersistListOnline(string imagedetails, string uid);
        /// <summary>Empty when the item was never sent to the store, otherwise its stored online id.</summary>
        string ArticleUpdateCheck(string uid);
        /// <summary>Sends the item to the Valtero store ("New" or "Update"); -1 on failure.</summary>
        Task<int> PostValtero(string uid, string updatestatus);
        void oNlinepictures(object picture, string fileName, string filePath);
    }
}
