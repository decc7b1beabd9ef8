using ZendeRix.VM.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Wpf.Ui.Controls;

namespace PelbeVan.Dialogs.Services;

/// <summary>
/// Picks the tables of one floor for a table booking in from..to (BookingTableVM); tables that
/// another booking holds in that window can't be ticked. DialogResult = true on OK with at least
/// one table.
/// </summary>
public partial class BookingTableDialog : FluentWindow
{
    public BookingTableVM VM { get; }

    public BookingTableDialog(DateTime from, DateTime to, IEnumerable<string> selected)
    {
        InitializeComponent();
        VM = new BookingTableVM(from, to, selected);
        DataContext = VM;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // A booked table stays out of the pick even if it was ticked.
        foreach (var t in VM.Tables.Where(t => t.IsBusy && t.IsSelected)) t.IsSelected = false;
        if (VM.SelectedTableIds.Count == 0) return;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
