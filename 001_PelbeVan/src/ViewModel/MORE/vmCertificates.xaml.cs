/*
 * Lets the user pick a customer registration card type and shows that card's fields. The combo box
 * is filled from pelbevan_pref rows at construction and again after the create dialog closes;
 * choosing an entry loads that row's JSON into _custRegMain and binds its field list, with
 * database-sourced fields given option lists.
 */
using FluentFTP;
using LiveChartsCore.Defaults;
using MySqlX.XDevAPI.Relational;
using Newtonsoft.Json;
using Notification.Wpf;
using PelbeVan.cs;
using PelbeVan.CRM;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.MORE
{
    /// <summary>
    /// Interaction logic for vmCertificates.xaml
    /// </summary>
    public partial class vmCertificates : UserControl
    {
        /// <summary>
        /// Holds the card on screen; jobcardformGenerate replaces its CustReg and the selection
        /// handler disposes it.
        /// </summary>
        CustRegMain _custRegMain = new();
        public vmCertificates()
        {
            InitializeComponent();
            Loadest();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal, so the list reloads only after it closes, picking up any card
            // type saved there.
            new CreateRegisterCard().ShowDialog();
            Loadest();
        }

        /// <summary>
        /// Rebuilds the card type list from pelbevan_pref rows with mode CustomerReg. Each item
        /// shows CustRegType, keeps the row id in Tag and the row as DataContext. It stops quietly
        /// if the query returns null.
        /// </summary>
        private void Loadest()
        {
            TypeSelect.Items.Clear();
            DataTable dta = PelbeVanDb.MySQLSelectAda("SELECT `id` , COALESCE(moredetails->>'$.CustRegType','') as 'CustRegType', `moredetails`  FROM pelbevan_pref where mode ='CustomerReg';", "");
            if (dta is null)
            {
                return;
            }
            foreach (DataRow dr in dta.Rows)
            {
                var Lbi_type = new ComboBoxItem();
                Lbi_type.Content = dr["CustRegType"].ToString();
                Lbi_type.Tag = dr["id"].ToString();
                Lbi_type.DataContext = dr;
                TypeSelect.Items.Add(Lbi_type);
            }
        }

        public void jobcardformGenerate(string id, string jobName = "")
        {
            string jdetails = "";
            // The id lookup wins; the name lookup runs only when id is exactly "" and jobName is
            // set, so a null id with a name returns without change.
            if (!string.IsNullOrEmpty(id))
            {
                // The value is escaped with MySqlHelper.EscapeString before going into the quoted
                // literal.
                jdetails = PelbeVanDb.MySQLString("SELECT s.moredetails FROM pelbevan_pref s where s.mode='CustomerReg' and s.id='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(id) + "'");
            }
            else if (id == "" && !string.IsNullOrEmpty(jobName))
            {
                jdetails = PelbeVanDb.MySQLString("SELECT s.moredetails FROM pelbevan_pref s where s.mode='CustomerReg' and COALESCE(s.`moredetails`->>'$.CustRegType','')='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(jobName) + "'");
            }
            else
            {
                return;
            }
            // A result that is not valid JSON returns early and leaves the previous form bound.
            if (!jdetails.IsValidJson())
            {
                return;
            }
            _custRegMain.CustReg = JsonConvert.DeserializeObject<CustRegisterCard>(jdetails);
            // Only fields sourced from "Database" get lists; dbdatas values other than Supplier,
            // Customer or Staff keep theirs. All visits every field because the lambda returns
            // true.
            _custRegMain.CustReg.RegFieldList.Where(x => !string.IsNullOrEmpty(x.dbdatas) && x.datafrom == "Database").All(y =>
            {
                if (y.dbdatas == "Supplier")
                {
                    y.ListitemsIgnore = ZendeRix.cs.PelbeVanInvoiceHelper.LoadToListJC("SupplierId", "Supplier", "supplier");
                }
                else if (y.dbdatas == "Customer")
                {
                    y.ListitemsIgnore = ZendeRix.cs.PelbeVanInvoiceHelper.LoadToListJC("id", "Name", "customer");
                }
                else if (y.dbdatas == "Staff")
                {
                    y.ListitemsIgnore = ZendeRix.cs.PelbeVanInvoiceHelper.LoadToListJC("idstaff_register", "fname_staff", "staff_register");
                }
                return true;
            });
            spnlJCDetails.ItemsSource = _custRegMain.CustReg.RegFieldList;
        }

        private void TypeSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TypeSelect.SelectedItem is not null)
            {
                // The selected value is passed as the card id, so this path always uses the id
                // lookup and never the name lookup.
                string id = TypeSelect.SelectedValue.ToString();
                jobcardformGenerate(id);
            }
            else
            {
                // With no selection, the current card is disposed, while the form's ItemsSource
                // stays as it was.
                _custRegMain.CustReg.Dispose(); ;
            }
        }
    }
}
