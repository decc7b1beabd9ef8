using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ZendeRix.VM.Dashboard
{
    /// <summary>
    /// The dashboard's "most used" cards: the menu entries this user opened most in the session
    /// (PelbevanPref._runtime.memulistAi, counted by PelbeVanMainHelper2.memulistAiAdd), the most
    /// used first. A card opens its entry as the menu would.
    /// </summary>
    public partial class MostUsedCardsVM : ObservableObject
    {
        public const int MaxCards = 8;

        public ObservableCollection<MenuDatas> Cards { get; } = new();
        [ObservableProperty] public partial bool HasCards { get; set; }

        public ICommand OpenBtn => new RelayCommand<MenuDatas>(Open);
        public ICommand RefreshBtn => new RelayCommand(_ => Refresh());

        public Task InitializeAsync()
        {
            Refresh();
            return Task.CompletedTask;
        }

        /// <summary>Rebuilds the cards from the use counts.</summary>
        public void Refresh()
        {
            Cards.Clear();
            var used = PelbevanPref._runtime.memulistAi?.MostUsed ?? new List<MenuDatas>();
            foreach (var m in used.Where(x => x != null).OrderByDescending(x => x.ai).Take(MaxCards))
                Cards.Add(m);
            HasCards = Cards.Count > 0;
        }

        void Open(MenuDatas menu)
        {
            if (menu == null) return;
            try
            {
                PelbeVanMainHelper2.memulistAiAdd(menu);
                PelbeVanMainHelper2.GetService().Navigate(menu);
                Refresh();
            }
            catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message, "MostUsedCards"); }
        }
    }
}
