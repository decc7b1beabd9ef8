using CommunityToolkit.Mvvm.ComponentModel;
using System;
using ZendeRix.Models;

namespace ZendeRix.VM.Menu
{
    /// <summary>
    /// Base of the menu pages (CRM, Finance, HRM, More, Purchase, Reports, Services). Their menu
    /// properties are computed on every read, so a page re-raises them through
    /// <see cref="OnRefreshMenuDisplay"/> whenever the menu structure or the favourites change.
    /// </summary>
    public abstract class BasePageViewModel : ObservableObject
    {
        /// <summary>Raised after the side menu or the favourite menus were changed.</summary>
        public static event Action? MenuStructureChanged;

        /// <summary>Tells every open menu page to re-read its menu.</summary>
        public static void RaiseMenuStructureChanged() => MenuStructureChanged?.Invoke();

        private bool _subscribed;

        protected BasePageViewModel()
        {
            MenuStructureChanged += MenuStructureChangedHandler;
            _subscribed = true;
        }

        /// <summary>Raises the page's menu property notifications.</summary>
        protected abstract void OnRefreshMenuDisplay();

        /// <summary>Detaches the page from menu changes so a closed page is not kept alive.</summary>
        protected void UnsubscribeMenuStructureChanged()
        {
            if (!_subscribed) return;
            MenuStructureChanged -= MenuStructureChangedHandler;
            _subscribed = false;
        }

        private void MenuStructureChangedHandler()
        {
            if (MenuList.UiThreadInvoke != null)
                MenuList.UiThreadInvoke(OnRefreshMenuDisplay);
            else
                OnRefreshMenuDisplay();
        }
    }
}
