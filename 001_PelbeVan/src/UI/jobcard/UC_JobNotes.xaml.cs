/*
 * Keeps the list of findings on the job card that is bound as DataContext. Text typed into the
 * finding box is added by the button or by Enter, stamped with local time and the logged-in staff
 * name. Each row's remove button carries its finding in Tag.
 */
using ZendeRix.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.jobcard
{
    public partial class UC_JobNotes : UserControl
    {
        public UC_JobNotes()
        {
            InitializeComponent();
        }

        private JobCardMain Card => DataContext as JobCardMain;

        private void AddFinding_Click(object sender, RoutedEventArgs e)
        {
            AddFinding();
        }

        private void Finding_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            AddFinding();
            // Marking Enter handled stops it reaching other handlers once the finding is added.
            e.Handled = true;
        }

        private void AddFinding()
        {
            var note = (txtFinding.Text ?? "").Trim();
            if (note.Length == 0 || Card == null) return;

            Card.findings?.Add(new JobCardFinding
            {
                note = note,
                at = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                by = PelbevanPref._runtime.LoginData.staff_name ?? "",
            });

            // Clearing and refocusing the box readies it for the next finding.
            txtFinding.Text = "";
            txtFinding.Focus();
        }

        private void RemoveFinding_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not JobCardFinding finding) return;
            Card?.findings?.Remove(finding);
        }
    }
}
