using System.Linq;
using System.Windows;
using ZendeRix.cs;

namespace PelbeVan.Dialogs
{
    /// <summary>
    /// Asked when a ticket is closed: where the issue lay, what it was and how it was fixed.
    /// Result stays null when the user cancels.
    /// </summary>
    public partial class TicketCloseDetailsDialog : Wpf.Ui.Controls.FluentWindow
    {
        public TicketClosingRecord Result { get; private set; }

        public TicketCloseDetailsDialog(string ticketNumber, string subject, TicketClosingRecord existing)
        {
            InitializeComponent();
            HeaderText.Text = "Close ticket " + ticketNumber;
            SubjectText.Text = subject ?? "";
            ComplaintBox.Text = existing?.Complaint ?? "";
            DiagnosisBox.Text = existing?.Diagnosis ?? "";
            ResolutionBox.Text = existing?.Resolution ?? "";
            RemarksBox.Text = existing?.Remarks ?? "";
            Loaded += (_, _) => ComplaintBox.Focus();
        }

        /// <summary>The resolution is needed to close; the other sections may stay blank.</summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ResolutionBox.Text))
            {
                ErrorText.Text = "Write how the issue was fixed.";
                ErrorText.Visibility = Visibility.Visible;
                ResolutionBox.Focus();
                return;
            }
            Result = new TicketClosingRecord
            {
                Complaint = ComplaintBox.Text.Trim(),
                Diagnosis = DiagnosisBox.Text.Trim(),
                Resolution = ResolutionBox.Text.Trim(),
                Remarks = RemarksBox.Text.Trim()
            };
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Result = null;
            DialogResult = false;
        }
    }
}
