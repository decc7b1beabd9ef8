/*
 * Saves a cost centre edited through a ShallowCopy that is bound as the window's DataContext. The
 * whole object is serialized to JSON and stored in the moredetails column of a pelbevan_pref row
 * with mode 'Cost Centre'. The row is inserted when the object's editing flag is false and updated
 * by idx when it is true. A successful write calls LastUpdated on the shared cost centre list and
 * closes the window.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Windows;


namespace PelbeVan.Accounts
{
    /// <summary>
    /// Interaction logic for costcentres.xaml
    /// </summary>


    public partial class CostCentres : Window
    {
        Costcentre _costcentre = new Costcentre();

        public CostCentres(Costcentre _costcentrex, bool editing = false)
        {

            InitializeComponent();
            _costcentre = _costcentrex.ShallowCopy();
            DataContext = _costcentre;
            if (editing)
            {
                _costcentre.editing = true;
            }
        }

        private void cost_Click(object sender, RoutedEventArgs e)
        {

            // An empty cost centre box shows a message and saves nothing.
            if (!string.IsNullOrEmpty(costcentres.Text))
            {
                costcentres.Text = _costcentre.CostCent;
                Description.Text = _costcentre.Description;

                string moredetails = Newtonsoft.Json.JsonConvert.SerializeObject(_costcentre, ZendeRixHelper.JsonSettings);
                bool ok = false;
                if (!_costcentre.editing)
                {
                    ok = PelbeVanDb.MySQLWork("INSERT INTO pelbevan_pref (`mode`, `moredetails`) Values ('Cost Centre','" + PelbeVanDb.MEs(moredetails) + "')", "Cost Centre Added Successfully");
                }
                else
                {
                    ok = PelbeVanDb.MySQLWork("UPDATE pelbevan_pref SET moredetails = '" + PelbeVanDb.MEs(moredetails) + "' where id = '" + _costcentre.idx + "' and mode='Cost Centre'", "Edited");

                }
                // The window stays open when MySQLWork reports failure.
                if (ok)
                {
                    PelbevanPref._CostCentreList.LastUpdated();
                    this.Close();

                }
            }
            else
            {
                MessageBox1.ShowS("Please Enter CostCent");
                return;
            }
        }

    }
}
