/*
 * Represents a menu entry identified by MenuId; its command looks the id up among
 * MenuList.AllMenuCards and navigates to the match, or shows a no-permission alert when no card
 * has that id.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix;

namespace ZendeRix.Models;

public class AttachedMenu
{

    public ICommand SubMenuClick
    {
        get
        {
            return new RelayCommand(OnSubMenuClick, null);
        }
    }

    private void OnSubMenuClick(object obj)
    {
        if (MenuData == null)
        {
            MessageBox2.GetService().Alert("You have no permission to access this", "", MessageType.Notification);
            return;
        }
        PelbeVanMainHelper2.GetService().Navigate(MenuData);
    }



    public AttachedMenu()
    {

    }
    public AttachedMenu(int id)
    {
        MenuId = id;
    }
    [DefaultValue(0)]
    public int MenuId
    {
        get; set;
    }

    public MenuDatas? MenuData
    {
        // The lookup runs again on every read, so it reflects the list's current contents; it is
        // null when no card's id equals MenuId.
        get => MenuList.AllMenuCards.FirstOrDefault(x => x.id == MenuId);
    }
}
