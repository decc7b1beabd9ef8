/*
 * Gathers name, address, contact and phone for a new transport site in a modal window, saves it
 * through PelbeVanTransportSites.SaveAsync and returns the saved site. Ask opens the dialog and
 * reads _result only when Save_Click has set DialogResult to true. Without a customer id, the
 * checkbox is locked and the site gets empty customer fields.
 */
using System.Linq;
using System;
using System.Windows;

namespace PelbeVan.Dialogs.Transport;
using ZendeRix.cs;
/// <summary>
/// Dialeg per crear un lloc nou de transport.
/// </summary>
public partial class NewSiteDialog : Window
{
    private readonly string _customerId;
    private readonly string _customerName;
    /// <summary>
    /// Set only after a successful save.
    /// </summary>
    private TransportSite? _result;

    private NewSiteDialog(string name, string customerId, string customerName)
    {
        InitializeComponent();
        _customerId = customerId ?? "";
        _customerName = customerName ?? "";

        NameBox.Text = name ?? "";
        if (_customerId.Length > 0)
        {
            OnlyCustomerBox.Content = "Only for " + (_customerName.Length > 0 ? _customerName : "this customer");
            OnlyCustomerBox.IsChecked = true;
        }
        else
        {
            OnlyCustomerBox.Content = "For any customer";
            OnlyCustomerBox.IsChecked = true; // sense customer, sempre és general
            OnlyCustomerBox.IsEnabled = false;
        }
        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    /// <summary>
    /// Demana les dades d'un lloc nou i el desa via el servidor. Retorna el lloc
    /// desat o null si l'usuari ho ha cancel·lat.
    /// </summary>
    public static TransportSite? Ask(string name, string customerId, string customerName)
    {
        // Owner is the active window, falling back to MainWindow; either can be null.
        var dlg = new NewSiteDialog(name, customerId, customerName)
        {
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current?.MainWindow
        };
        return dlg.ShowDialog() == true ? dlg._result : null;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // The checkbox counts only when a customer id exists, so the locked, checked box of a
        // general site stores no customer.
        var forCustomer = _customerId.Length > 0 && OnlyCustomerBox.IsChecked == true;
        var site = new TransportSite
        {
            Name         = NameBox.Text ?? "",
            Address      = AddressBox.Text ?? "",
            Contact      = ContactBox.Text ?? "",
            Phone        = PhoneBox.Text ?? "",
            CustomerId   = forCustomer ? _customerId : "",
            CustomerName = forCustomer ? _customerName : "",
        };
        // Disabled during the await to block a second save; finally re-enables it after errors
        // too.
        SaveButton.IsEnabled = false;
        try
        {
            var err = await PelbeVanTransportSites.SaveAsync(site, "");
            // A non-empty string from SaveAsync is shown as the error and the dialog stays open.
            if (err.Length > 0) { ErrorText.Text = err; ErrorText.Visibility = Visibility.Visible; return; }
            _result = site;
            // Setting DialogResult on a modal window closes it.
            DialogResult = true;
        }
        catch (Exception ex) { ErrorText.Text = ex.Message; ErrorText.Visibility = Visibility.Visible; }
        finally { SaveButton.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
