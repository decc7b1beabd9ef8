/*
 * A user control for an order's details. On load it refreshes the address list, fills three staff
 * combo boxes from the active employee list and shows the name of the current order's booking
 * agent. Typing in the agent box filters staff agents into a popup list. Picking an entry by click
 * or Enter writes its name into the box and its staff id onto the current invoice's order. A save
 * button adds an address and phone number to the current customer and re-selects that customer.
 * All state is read from and written to the shared current invoice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.HrmModel;
using ZendeRix.VM;

namespace PelbeVan.UI.MainWindow;

/// <summary>
/// Interaction logic for UC_Rest_OrderDetails.xaml
/// </summary>
public partial class UC_Rest_OrderDetails : UserControl
{
    public UC_Rest_OrderDetails()
    {
        InitializeComponent();
    }
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        listAddr.Items.Refresh();
        // LoadAgentName is async void and is not awaited, so Loaded returns before the employee
        // list has loaded.
        LoadAgentName();
    }
    private async void btnSaveAddr_Click(object sender, RoutedEventArgs e)
    {
        if (InvoiceStatic._CurrentInvoice == null)
        {
            return;
        }
        // The customer is re-selected by its id only when the add reports success; the address
        // list is refreshed either way.
        if (await PelbeVanInvoiceHelper.AddCustomerAddress(InvoiceStatic._CurrentInvoice.Customerx.cosid, txtAddr.Text, txtPhone.Text))
        {
            PelbeVanInvoiceHelper.SelectCustomer(InvoiceStatic._CurrentInvoice, InvoiceStatic._CurrentInvoice.Customerx.cosid);
        }
        listAddr.Items.Refresh();
    }
    private async void LoadAgentName()
    {
        await PelbevanPref._hrmModel.LoadEmployeeList();
        SalesManCombo.ItemsSource = PelbevanPref._hrmModel.ActiveEmployeeList;
        writerName.ItemsSource = PelbevanPref._hrmModel.ActiveEmployeeList;
        DeliveryBoy.ItemsSource = PelbevanPref._hrmModel.ActiveEmployeeList;
        // If there is no current invoice, order or agent id, the agent box is left unchanged.
        if (!string.IsNullOrEmpty(InvoiceStatic._CurrentInvoice?.Orderx?.BookingAgent))
        {
            // If no active employee has the stored id, FirstOrDefault gives null and the box text
            // is set to null.
            AgentBoy.Text = (from x in PelbevanPref._hrmModel.ActiveEmployeeList
                where x.id_staff_reg == InvoiceStatic._CurrentInvoice.Orderx.BookingAgent
                select x).FirstOrDefault()?.FullName;
        }
    }
    /// <summary>
    /// Counts Up presses while the first row is selected; the second such press moves focus back to
    /// the agent box and resets the count.
    /// </summary>
    private int upPressesAtTop;
    private void itemlistx_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (itemlistx.SelectedItem != null)
        {
            selctadditem();
        }
    }
    private void itemlistx_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            selctadditem();
        }
        if (e.Key == Key.Up && itemlistx.SelectedIndex == 0)
        {
            upPressesAtTop++;
            if (upPressesAtTop == 2)
            {
                AgentBoy.Focus();
                upPressesAtTop = 0;
            }
        }
    }
    public void selctadditem()
    {
        if (itemlistx.SelectedItem != null)
        {
            StaffDb aac = itemlistx.SelectedItem as StaffDb;
            AgentBoy.Text = aac.FullName;
            InvoiceStatic._CurrentInvoice.Orderx.BookingAgent = aac.id_staff_reg;
            itemlistx.SelectedItem = null;
            // The popup is closed last because setting AgentBoy.Text fires TextChanged, which
            // searches again with the full name and could reopen the popup.
            PopupAgentSearch.IsOpen = false;
        }
    }
    private void searchagent(string agent)
    {
        if (!string.IsNullOrEmpty(agent))
        {
            string agentname = PelbeVanDb.MEs(agent);
            // First list: names that start with the typed text, ignoring case, sorted by name.
            List<StaffDb> list = (from x in PelbevanPref._hrmModel.staffAgents
                where x.FullName.ToString().ToLower().StartsWith(agentname.ToLower())
                orderby x.FullName
                select x).ToList();
            // Second list: matches anywhere in the name, mobile number or id, minus names already
            // in the first list, so none appear twice; typing "an" lists "Anil" before "Diana".
            IEnumerable<StaffDb> list2 = (from x in PelbevanPref._hrmModel.staffAgents
                where (x.FullName.ToLower().Contains(agentname.ToLower()) || x.Mobile.ToLower().Contains(agentname.ToLower()) || x.id.ToString().ToLower().Contains(agentname.ToLower())) && !x.FullName.ToLower().StartsWith(agentname.ToLower())
                orderby x.FullName.ToString()
                select x).ToList();
            IEnumerable<StaffDb> itemsSource = list.Concat(list2);
            // The concatenation is never null here, so the popup opens only when at least one
            // agent matches.
            PopupAgentSearch.IsOpen = itemsSource != null && itemsSource.Count() > 0;
            itemlistx.ItemsSource = itemsSource;
        }
        else
        {
            // With empty text, every agent is listed by id and the popup stays closed.
            itemlistx.ItemsSource = (from x in PelbevanPref._hrmModel.staffAgents
                orderby x.id
                select x).ToList();
            PopupAgentSearch.IsOpen = false;
        }
    }
    private void AgentBoy_TextChanged(object sender, TextChangedEventArgs e)
    {
        try
        {
            // Any exception from the search is written to the console, so typing in the box is not
            // interrupted.
            searchagent(AgentBoy.Text);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }
}
