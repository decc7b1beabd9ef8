using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZendeRix.Models;
using PelbeVan.cs;
using RelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;

namespace PelbeVan.ViewModel
{
    /// <summary>One step of the shell's navigation trail: the menu entry and the page it showed.</summary>
    public class BreadcrumbItem
    {
        public string Title { get; set; } = "";
        public MenuDatas MenuData { get; set; }
        public object Page { get; set; }

        public override string ToString() => Title;
    }

    /// <summary>
    /// The shell's view-model: the open tabs, the navigation trail of the active tab, the header
    /// content a page puts beside the trail, the menu page side bars and the logout flag.
    /// </summary>
    public partial class MainVM : ObservableObject
    {
        /// <summary>Content a page shows at the right of the navigation bar; the page clears it when it unloads.</summary>
        [ObservableProperty]
        public partial object RightHeaderContent { get; set; }

        /// <summary>The trail of the active tab (each tab keeps its own).</summary>
        [ObservableProperty]
        public partial ObservableCollection<BreadcrumbItem> BreadcrumbItems { get; set; } = new();

        [ObservableProperty]
        public partial ObservableCollection<TabbedMenuClass> Tabs { get; set; } = new();

        [ObservableProperty]
        public partial TabbedMenuClass SelectedTab { get; set; }

        /// <summary>The page shown in the active tab.</summary>
        [ObservableProperty]
        public partial object CurrentPage { get; set; }

        /// <summary>Set by the profile button before it closes the windows: the shell then returns to the login.</summary>
        public bool LogoutBool { get; set; }

        /// <summary>
        /// Asked before the shell goes back; a page with unsaved work (the POS cart) sets it and
        /// answers false to stay.
        /// </summary>
        public Func<Task<bool>> GoBackGuard { get; set; }

        [ObservableProperty] public partial bool IsSalesSidebarVisible { get; set; } = true;
        [ObservableProperty] public partial bool IsFinanceSidebarVisible { get; set; } = true;
        [ObservableProperty] public partial bool IsCrmSidebarVisible { get; set; } = true;
        [ObservableProperty] public partial bool IsHrmSidebarVisible { get; set; } = true;
        [ObservableProperty] public partial bool IsServicesSidebarVisible { get; set; } = true;

        public ICommand ToggleSalesSidebar => new RelayCommand(() => IsSalesSidebarVisible = !IsSalesSidebarVisible);
        public ICommand ToggleFinanceSidebar => new RelayCommand(() => IsFinanceSidebarVisible = !IsFinanceSidebarVisible);
        public ICommand ToggleCrmSidebar => new RelayCommand(() => IsCrmSidebarVisible = !IsCrmSidebarVisible);
        public ICommand ToggleHrmSidebar => new RelayCommand(() => IsHrmSidebarVisible = !IsHrmSidebarVisible);
        public ICommand ToggleServicesSidebar => new RelayCommand(() => IsServicesSidebarVisible = !IsServicesSidebarVisible);

        /// <summary>Goes back to the page of a crumb, dropping the crumbs after it.</summary>
        public IRelayCommand<BreadcrumbItem> NavigateToBreadcrumb { get; }

        public ICommand GoBackCommand { get; }

        public MainVM()
        {
            NavigateToBreadcrumb = new CommunityToolkit.Mvvm.Input.RelayCommand<BreadcrumbItem>(GoToCrumb, c => c != null && BreadcrumbItems.Contains(c));
            GoBackCommand = new AsyncRelayCommand(OnGoBackClick);
        }

        private void GoToCrumb(BreadcrumbItem crumb)
        {
            int index = BreadcrumbItems.IndexOf(crumb);
            if (index < 0) return;
            while (BreadcrumbItems.Count > index + 1)
                BreadcrumbItems.RemoveAt(BreadcrumbItems.Count - 1);
            ShowPage(crumb.Page, crumb.MenuData, false);
        }

        /// <summary>Back one crumb, after the page's guard agreed.</summary>
        public async Task OnGoBackClick()
        {
            if (GoBackGuard != null && !await GoBackGuard())
                return;
            if (BreadcrumbItems.Count < 2)
            {
                PelbeVan.cs.PelbeVanMainHelper.ShowHome();
                return;
            }
            BreadcrumbItems.RemoveAt(BreadcrumbItems.Count - 1);
            var last = BreadcrumbItems.Last();
            ShowPage(last.Page, last.MenuData, false);
        }

        /// <summary>Go back from code (the POS page's second Escape).</summary>
        public void OnGoBackClick_Public() => _ = OnGoBackClick();

        /// <summary>Shows a page in the active tab; with <paramref name="addCrumb"/> it also extends the trail.</summary>
        public void ShowPage(object page, MenuDatas menu, bool addCrumb = true)
        {
            if (!addCrumb && PelbeVan.cs.PelbeVanMainHelper.SettingsLocked(menu)) return;
            if (SelectedTab == null)
            {
                SelectedTab = new TabbedMenuClass { Header = menu?.Submenu ?? "Home", IsSelected = true };
                Tabs.Add(SelectedTab);
            }
            RightHeaderContent = null;
            GoBackGuard = null;
            CurrentPage = page;
            SelectedTab.Content = page;
            SelectedTab.MenuData = menu;
            SelectedTab.Header = menu?.Submenu ?? SelectedTab.Header;
            SelectedTab.DataContext = BreadcrumbItems;
            if (addCrumb)
            {
                string title = menu?.Submenu ?? page?.GetType().Name ?? "";
                var same = BreadcrumbItems.FirstOrDefault(c => c.Title == title);
                if (same != null)
                {
                    int index = BreadcrumbItems.IndexOf(same);
                    while (BreadcrumbItems.Count > index)
                        BreadcrumbItems.RemoveAt(BreadcrumbItems.Count - 1);
                }
                BreadcrumbItems.Add(new BreadcrumbItem { Title = title, MenuData = menu, Page = page });
            }
            if (menu != null)
            {
                MainStatic.UIHistory.Remove(menu);
                MainStatic.UIHistory.Insert(0, menu);
            }
        }

        /// <summary>Opens a tab of its own (with its own trail) and shows the page in it.</summary>
        public void ShowInNewTab(object page, MenuDatas menu)
        {
            var tab = new TabbedMenuClass { Header = menu?.Submenu ?? "New tab" };
            Tabs.Add(tab);
            foreach (var t in Tabs) t.IsSelected = false;
            tab.IsSelected = true;
            SelectedTab = tab;
            BreadcrumbItems = new ObservableCollection<BreadcrumbItem>();
            ShowPage(page, menu);
        }

        /// <summary>Makes a tab the active one, bringing back its page and trail.</summary>
        public void SwitchToTab(TabbedMenuClass tab)
        {
            if (tab == null || !Tabs.Contains(tab)) return;
            foreach (var t in Tabs) t.IsSelected = ReferenceEquals(t, tab);
            SelectedTab = tab;
            BreadcrumbItems = tab.DataContext as ObservableCollection<BreadcrumbItem> ?? new ObservableCollection<BreadcrumbItem>();
            if (PelbeVan.cs.PelbeVanMainHelper.SettingsLocked(tab.MenuData)) return;
            RightHeaderContent = null;
            CurrentPage = tab.Content;
        }

        public void CloseTab(TabbedMenuClass tab)
        {
            int index = Tabs.IndexOf(tab);
            if (index < 0) return;
            Tabs.RemoveAt(index);
            if (Tabs.Count == 0)
            {
                SelectedTab = null;
                BreadcrumbItems = new ObservableCollection<BreadcrumbItem>();
                PelbeVan.cs.PelbeVanMainHelper.ShowHome();
            }
            else if (ReferenceEquals(tab, SelectedTab))
                SwitchToTab(Tabs[Math.Min(index, Tabs.Count - 1)]);
        }

        /// <summary>
        /// The shell's first load (after the login and after an outlet switch): the menu of the
        /// login, the home page and the staff link check.
        /// </summary>
        public async void FirstLoad()
        {
            try
            {
                Tabs.Clear();
                SelectedTab = null;
                BreadcrumbItems = new ObservableCollection<BreadcrumbItem>();
                await PelbeVan.cs.PelbeVanMainHelper.LoadMenuAsync();
                PelbeVan.cs.PelbeVanMainHelper.ShowHome();
                await ZendeRix.cs.PelbeVanMainHelper2.adminpower();
            }
            catch (Exception ex)
            {
                ZendeRix.cs.MessageBox2.GetService().Debug(ex.Message, "MainVM.FirstLoad");
            }
        }
    }
}
