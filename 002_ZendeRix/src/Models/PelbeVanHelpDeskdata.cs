using System.Collections.ObjectModel;

namespace ZendeRix.Models
{
    /// <summary>One keyboard shortcut of the help desk: its keys, the screen (menu card) it works on and what it does.</summary>
    public class PelbeVanHelpDeskdata
    {
        public int ID { get; set; }
        public string Keys { get; set; } = "";
        public string MenuCard { get; set; } = "";
        public string Description { get; set; } = "";
    }

    /// <summary>The help desk's shortcut list.</summary>
    public class ListPelbeVanHelpDeskdata
    {
        public ObservableCollection<PelbeVanHelpDeskdata> Data { get; set; } = new();

        /// <summary>The id for the next entry: one above the highest id in the list (1 for an empty list).</summary>
        public int NextId => Data.Count == 0 ? 1 : Data.Max(x => x.ID) + 1;
    }
}
