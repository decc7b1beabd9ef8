using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// The content of a message box that shows a table of values (one MessageBoxValueComponent a
    /// row, e.g. a field with its previous and new value), with an optional "update all branches"
    /// tick the user can set.
    /// </summary>
    public partial class MessageBoxValueList : ObservableObject
    {
        public MessageBoxValueList(string title, string message, List<MessageBoxValueComponent> values)
        {
            Title = title ?? "";
            Message = message ?? "";
            Values = values ?? new List<MessageBoxValueComponent>();
        }

        public string Title { get; }
        public string Message { get; }
        public List<MessageBoxValueComponent> Values { get; }

        /// <summary>The "update all branches" tick is shown.</summary>
        [ObservableProperty]
        public partial bool ShowUpdateAllBranchesOption { get; set; }

        /// <summary>The "update all branches" tick is set.</summary>
        [ObservableProperty]
        public partial bool UpdateAllBranchesChecked { get; set; }
    }
}
