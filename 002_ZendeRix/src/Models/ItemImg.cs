using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using System.Collections.Generic;
using static System.Net.Mime.MediaTypeNames;
using System.Linq;
using System;
using System.IO;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        #region itemImg
        /// <summary>
        /// Image entry made of a local file name plus url, loc and varid lists. Each list is left
        /// out of the JSON when it is empty.
        /// </summary>
        public class ItemImg : IDisposable, INotifyPropertyChanged
		{
            private string _filename = string.Empty;
            private List<string> _url = new List<string>();
            private List<string> _loc = new List<string>();
            private List<string> _varid = new List<string>();

            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            [DefaultValue("")]
            public string Fname
            {
                get => _filename;
                set
                {
                    if (_filename == value)
                        return;

                    _filename = value;
                    OnPropertyChanged();
                    // ThumbPath is derived from Fname and has no setter, so its change is
                    // announced here.
                    OnPropertyChanged(nameof(ThumbPath));
                }
            }

            [JsonIgnore]
            public string? ThumbPath
            {
                // Null when Fname is empty. Otherwise, Fname "a.jpg" gives
                // <LocalApplicationData>/PelbeVan/pics/a.jpg. A rooted Fname makes Path.Combine
                // return Fname itself.
                get
                {
                    if (!string.IsNullOrEmpty(Fname))
                    {
                        string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                        return Path.Combine(appDataFolder, "PelbeVan", "pics", Fname);
                    }
                    return null;
                }
            }

            public List<string> url
            {
                get => _url;
                set
                {
                    // Reference comparison, so assigning a different list with equal contents
                    // still counts as a change.
                    if (_url == value)
                        return;

                    _url = value;
                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// Follows Newtonsoft's ShouldSerialize convention: url is written only when it has
            /// items. A missing url keeps the empty initial list on read.
            /// </summary>
            public bool ShouldSerializeurl() => url != null && url.Any();

            // `loc` property
            public List<string> loc
            {
                get => _loc;
                set
                {
                    if (_loc == value)
                        return;

                    _loc = value;
                    OnPropertyChanged();
                }
            }
            public bool ShouldSerializeloc() => loc != null && loc.Any();

            // `varid` property
            public List<string> varid
            {
                get => _varid;
                set
                {
                    if (_varid == value)
                        return;

                    _varid = value;
                    OnPropertyChanged();
                }
            }
            public bool ShouldSerializevarid() => varid != null && varid.Any();

            /// <summary>
            /// Clears the lists in place, so any other holder of the same list instances sees them
            /// emptied.
            /// </summary>
            public void Dispose()
            {
                url.Clear();
                loc.Clear();
                varid.Clear();
                Fname = string.Empty;
            }

            /// <summary>
            /// Copies the three lists into new ones so edits do not reach the source; the strings
            /// are immutable, so copying the elements is enough. The clone keeps the source's
            /// PropertyChanged subscribers, and the list assignments below raise events to them
            /// with the copy as sender.
            /// </summary>
            public ItemImg ShallowCopy()
            {
                var shallowCopy = (ItemImg)this.MemberwiseClone();
                shallowCopy.url = new List<string>();
                shallowCopy.loc = new List<string>();
                shallowCopy.varid = new List<string>();
                foreach (var item in url)
                {
                    shallowCopy.url.Add(item);
                }
                foreach (var item in loc)
                {
                    shallowCopy.loc.Add(item);
                }
                foreach (var item in varid)
                {
                    shallowCopy.varid.Add(item);
                }
                return shallowCopy;
            }
        }
        #endregion
    }
}
