using ZendeRix.VM.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Wpf.Ui.Controls;

namespace PelbeVan.Dialogs.Services;

/// <summary>
/// Picks the rooms for a stay in from..to (BookingRoomVM); rooms that another booking holds in
/// that window can't be ticked. DialogResult = true on OK with at least one room.
/// </summary>
public partial class BookingRoomDialog : FluentWindow
{
    public BookingRoomVM VM { get; }

    public BookingRoomDialog(DateTime from, DateTime to, IEnumerable<string> selected)
    {
        InitializeComponent();
        VM = new BookingRoomVM(from, to, selected);
        DataContext = VM;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        foreach (var r in VM.Rooms.Where(r => r.IsBusy && r.IsSelected)) r.IsSelected = false;
        if (VM.SelectedRoomNos.Count == 0) return;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
