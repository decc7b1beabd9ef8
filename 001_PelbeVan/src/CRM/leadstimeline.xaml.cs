/*
 * Window that shows the timeline of leads that share one mobile number. The constructor runs a
 * query that joins leads to status text in pelbevan_pref and to the leading staff's first name.
 * The query matches its id argument against each lead's Mobile field and orders the rows by lead
 * date. It then binds the resulting table to the timeline grid.
 */
using ZendeRix.cs;
using System.Data;
using System.Windows;

namespace PelbeVan.CRM
{
    public partial class LeadsTimeLine : Window
    {
        public LeadsTimeLine(string id)
        {
            InitializeComponent();
            LoadLeadsTimeLine(id);
        }
        public void LoadLeadsTimeLine(string id)
        {
            DataTable dataTable = PelbeVanDb.MySQLSelectAda
          ("select l.id as 'ID', l.moredetails->>'$.Date' as 'LDate', l.moredetails->>'$.InsDate' as 'IDate', l.moredetails->>'$.CompanyName' AS 'SName',l.moredetails->>'$.FullName' as 'CName',"
          + "c.fname_staff as 'LAgent', l.moredetails->>'$.Address' as 'Address',l.moredetails->>'$.Mobile' as 'Mobile', l.moredetails->>'$.Note' as 'Note',"
          + "s.moredetails->>'$.StatusAdd' as 'Status' from leads l left outer join pelbevan_pref s on l.moredetails->>'$.Status' = s.`id` left join "
          + "staff_register c on l.moredetails->>'$.LeadingStaff' = c.id where l.moredetails->>'$.Mobile' = '" + PelbeVanDb.MEs(id) + "' order by LDate ", "");
            // Each row overwrites the header text boxes, so they end up showing the last row's
            // values. With no rows, they keep their defaults.
            foreach (DataRow dr in dataTable.Rows)
            {
                UID.Text = dr["id"].ToString();
                ClientName.Text = dr["CName"].ToString();
                MobileNum.Text = dr["Mobile"].ToString();
                Place.Text = dr["Address"].ToString();
            }
            grdTimeLine.DataContext = dataTable;
        }
    }
}
