using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace ZendeRix.VM
{
    /// <summary>One menu entry in the user-privilege list, ticked when the role may open it.</summary>
    public partial class MenuRight : ObservableObject
    {
        public MenuDatas Menu { get; init; } = new();
        public int Id => Menu.id;
        public string MainMenu => Menu.MainMenu;
        public string Submenu => Menu.Submenu;
        [ObservableProperty] public partial bool IsAllowed { get; set; }
    }

    /// <summary>
    /// The user privileges (001 Pages/Hrm/vmUserPrivillage, MenuUri.UserPrivileges): the roles
    /// (`powers` rows) and, for the role picked, the menu entries it may open (MenuList.AllMenuCards;
    /// the role's `deatails` is the JSON list of their ids, read at login by
    /// PelbeVanMainHelper2.LoadAvailableStaffMenus). The admin role sees everything and is not edited.
    /// </summary>
    public partial class UserPrivilegeVM : ObservableObject
    {
        public ObservableCollection<UserPowerModel> Roles { get; } = new();
        public ObservableCollection<MenuRight> Menus { get; } = new();

        [ObservableProperty] public partial UserPowerModel? SelectedRole { get; set; }
        /// <summary>Shows the picked role's menu list (the dialog of the privilege page).</summary>
        [ObservableProperty] public partial bool ShowUserPrivilage { get; set; }
        [ObservableProperty] public partial bool IsAdminRole { get; set; }

        public async Task Initialize()
        {
            PelbevanPref._userPowersMainList.LastUpdatedTime = null;
            await PelbevanPref._userPowersMainList.LoadUserPower();
            Roles.Clear();
            foreach (var role in PelbevanPref._userPowersMainList.UserPowersList)
                Roles.Add(role);
            Menus.Clear();
            foreach (var menu in MenuList.AllMenuCards.OrderBy(x => x.MainMenu).ThenBy(x => x.odr))
                Menus.Add(new MenuRight { Menu = menu });
            SelectedRole ??= Roles.FirstOrDefault(x => !MenuList.IsAdminPower(x.Power));
        }

        partial void OnSelectedRoleChanged(UserPowerModel? value) => _ = LoadRoleMenus(value);

        private async Task LoadRoleMenus(UserPowerModel? role)
        {
            IsAdminRole = role != null && MenuList.IsAdminPower(role.Power);
            var allowed = new HashSet<int>();
            if (role != null && !IsAdminRole)
            {
                var json = await PelbeVanDb.MySQLStringAsync("SELECT `deatails` FROM `powers` WHERE `id` = @id;",
                    new Dictionary<string, object?> { ["@id"] = role.Id });
                if (ZendeRixHelper.IsValidJson(json))
                    allowed = (JsonConvert.DeserializeObject<List<int>>(json) ?? new List<int>()).ToHashSet();
            }
            foreach (var m in Menus)
                m.IsAllowed = IsAdminRole || allowed.Contains(m.Id);
        }

        public ICommand SelectAllBtn => new RelayCommand(_ => { foreach (var m in Menus) m.IsAllowed = true; });
        public ICommand ClearAllBtn => new RelayCommand(_ => { foreach (var m in Menus) m.IsAllowed = false; });
        public IAsyncCommand SaveBtn => new RelayCommandAsync(_ => SaveStaffPower(), null);

        /// <summary>Stores the ticked menu ids as the picked role's `deatails`.</summary>
        public async Task SaveStaffPower()
        {
            if (SelectedRole == null)
            {
                MessageBox2.GetService().ShowN("Select a role.", "User Privileges");
                return;
            }
            if (IsAdminRole)
            {
                MessageBox2.GetService().ShowN("The admin role opens every menu.", "User Privileges");
                return;
            }
            var ids = Menus.Where(x => x.IsAllowed).Select(x => x.Id).Distinct().ToList();
            if (await PelbeVanDb.MySQLWorkAsync("UPDATE `powers` SET `deatails` = @d WHERE `id` = @id;",
                    new Dictionary<string, object?> { ["@d"] = JsonConvert.SerializeObject(ids), ["@id"] = SelectedRole.Id }, "Saved"))
                await PelbevanPref._userPowersMainList.LastUpdated();
        }
    }
}
