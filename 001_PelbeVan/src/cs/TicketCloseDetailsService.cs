using System.Linq;
using System.Windows;
using PelbeVan.Dialogs;
using ZendeRix.cs;

namespace PelbeVan.cs
{
    /// <summary>
    /// The closing-record prompt of the ticket desk (ITicketCloseDetailsService, registered through
    /// TicketCloseDetails.SetService): a modal dialog over the active window; null when cancelled.
    /// </summary>
    public class TicketCloseDetailsService : ITicketCloseDetailsService
    {
        public TicketClosingRecord Ask(string ticketNumber, string subject, TicketClosingRecord existing)
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                var dialog = new TicketCloseDetailsDialog(ticketNumber, subject, existing);
                var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
                if (owner != null && owner != dialog) dialog.Owner = owner;
                return dialog.ShowDialog() == true ? dialog.Result : null;
            });
        }
    }
}
