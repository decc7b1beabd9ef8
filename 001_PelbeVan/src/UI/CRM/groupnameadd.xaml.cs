/*
 * Price-group dialog: one constructor builds a PriceGroupMainVM for a new group of the given type,
 * the other for the group id being edited. The view model closes the window through CloseAction.
 */
using ZendeRix.Constants;
using ZendeRix.VM.Crm;
using System.Windows;
using Wpf.Ui.Controls;

namespace PelbeVan.UI.CRM;

public partial class GroupnameAdd : Wpf.Ui.Controls.FluentWindow
{
    PriceGroupMainVM VM;
    //in new Group
    public GroupnameAdd(GroupPriceType type)
    {
        VM = new PriceGroupMainVM(type);
        DataContext = VM;
        InitializeComponent();
        VM.CloseAction = () => { this.Close(); };
    }
    //for Edit
    public GroupnameAdd(string _editGroupID)
    {
        VM = new PriceGroupMainVM(_editGroupID);
        DataContext = VM;
        InitializeComponent();
        VM.CloseAction = () => { this.Close(); };
    }
}
