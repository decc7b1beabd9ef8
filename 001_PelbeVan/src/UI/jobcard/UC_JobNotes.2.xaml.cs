/*
 * Lets the user add a finding to the bound job card by button or Enter key, and remove one by its
 * row control. Each new entry is stamped with the local time and the signed-in staff name.
 */
using PelbeVan.cs;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;

namespace PelbeVan.UI.jobcard;

/// <summary>Technician findings for a job card. Each finding is one entry.</summary>
public partial class UC_JobNotes : System.Windows.Controls.UserControl
{
    public UC_JobNotes() { InitializeComponent(); }

    /// <summary>
    /// Re-read on every access, so it is null whenever the DataContext is not a JobCardMain.
    /// </summary>
    private JobCardMain? Card => DataContext as JobCardMain;

    private void AddFinding_Click(object sender, RoutedEventArgs e) => AddFinding();

    private void Finding_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The key is marked handled, so Enter goes no further even when nothing was added.
        if (e.Key == Key.Enter) { AddFinding(); e.Handled = true; }
    }

    private void AddFinding()
    {
        var note = (txtFinding.Text ?? "").Trim();
        // Blank or whitespace-only text is ignored, and text is trimmed, so "  leak  " is saved as
        // "leak".
        if (note.Length == 0 || Card == null) return;
        // If findings is null, nothing is stored, yet the box is still cleared below.
        Card.findings?.Add(new JobCardFinding
        {
            note = note,
            at   = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            by   = PelbevanPref._runtime.LoginData.staff_name ?? ""
        });
        // Clearing the box and refocusing it lets the next finding be typed at once.
        txtFinding.Text = "";
        txtFinding.Focus();
    }

    private void RemoveFinding_Click(object sender, RoutedEventArgs e)
    {
        // The remove control carries its finding in Tag, and any other sender is ignored.
        if ((sender as FrameworkElement)?.Tag is not JobCardFinding f) return;
        Card?.findings?.Remove(f);
    }
}
