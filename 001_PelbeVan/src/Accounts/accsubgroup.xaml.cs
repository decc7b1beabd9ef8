/*
 * Creates or edits one row of accgroups, a sub group tied to a group from accgroupmain. An empty
 * edit id means a new row, and the next id, max(id)+1, is shown in Txt_gidauto. A given id loads
 * that row into the form. On save the group's id and name come from the DataRow stored on the
 * selected combo item, then an INSERT or an UPDATE runs and the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Constants;

namespace PelbeVan.Accounts
{
    /// <summary>
    /// Interaction logic for accsubgroup.xaml
    /// </summary>
    public partial class AccSubGroup : Window
    {
        /// <summary>
        /// Empty selects insert mode; any other value is the accgroups id to edit.
        /// </summary>
        string EditID = "";
        public AccSubGroup(string _editID = "")
        {
            InitializeComponent();
            EditID = _editID;


        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            showsubgrplist();
            if (!string.IsNullOrEmpty(EditID))
            {
                LoadSubGroup(EditID);
            }
            else
            {
                Txt_gidauto.Text = PelbeVanDb.MySQLString("select max(id)+1 from accgroups ");
            }
        }

        private void LoadSubGroup(string _editID)
        {
            // Pre-filled with the id, so if no row matches, the sub group box keeps showing it.
            // With several matching rows the last one wins.
            Txt_subGrp.Text = _editID;
            System.Data.DataTable Dt_table = PelbeVanDb.MySQLSelectAda("SELECT * FROM `accgroups` where id='" + PelbeVanDb.MEs(_editID) + "';", "");


            foreach (System.Data.DataRow row in Dt_table.Rows)
            {
                Cmb_accgrp.Text = row["group"].ToString();
                Txt_subGrp.Text = row["subGroup"].ToString();
                Txt_gidauto.Text = row["id"].ToString();

            }
        }



        public void showsubgrplist()
        {
                    
            System.Data.DataTable dtgrp = PelbeVanDb.MySQLSelectAda("SELECT *  FROM  `accgroupmain`;", "");
            // An empty ComboBoxItem is kept first; each later item holds its accgroupmain DataRow
            // in DataContext for addsubgrpacc to read.
            ComboBoxItem node = new ComboBoxItem();
            Cmb_accgrp.Items.Clear();
            Cmb_accgrp.Items.Add(node);
            foreach (System.Data.DataRow grp in dtgrp.Rows)
            {
                ComboBoxItem groupNode = new ComboBoxItem();
                groupNode.Content = grp["group"].ToString();
                groupNode.DataContext = grp;
                Cmb_accgrp.Items.Add(groupNode);
            }
        }

        private void Btn_addsubgrp_Click(object sender, RoutedEventArgs e)
        {
            if (Cmb_accgrp.Text == "")
            {
                MessageBox1.ShowMD("Please Select Account Group", "");
                return;
            }
            if (Txt_subGrp.Text == "")
            {
                MessageBox1.ShowMD("Please add Account Sub Group", "");
                return;
            }

            addsubgrpacc();
        }

        public void addsubgrpacc()
        {
          
            string grpId = "", grpName = "";

            // With no selection, grpId and grpName stay empty strings.
            if (Cmb_accgrp.SelectedItem != null)
            {
                System.Data.DataRow Dr = ((Cmb_accgrp.SelectedItem as ComboBoxItem).DataContext) as System.Data.DataRow;
                grpId = Dr["id"].ToString();
                grpName = Dr["Group"].ToString();
            }
            if (EditID == "")
            {
                // The id is worked out again at save time rather than taken from Txt_gidauto, so
                // it counts rows added since the window opened.
                string subgroupautoId = PelbeVanDb.MySQLString("select max(id)+1 from accgroups ");
                PelbeVanDb.MySQLWork("INSERT INTO `accgroups` (`id`,`Group`,`subGroup`,`gid`) VALUES ( '" + subgroupautoId + "','" + PelbeVanDb.MEs(grpName) + "', '" + PelbeVanDb.MEs(Txt_subGrp.Text) + "', " + grpId + ");", "Subgroup added sucessfully");
                Close();
            }
            else
            {
                // In edit mode the row is keyed by the id that LoadSubGroup placed in Txt_gidauto,
                // and Description is reset to empty.
                string subgroupId = Txt_gidauto.Text;
                PelbeVanDb.MySQLWork("UPDATE `accgroups` SET `Group` = '" + PelbeVanDb.MEs(grpName) + "', `subGroup` = '" + PelbeVanDb.MEs(Txt_subGrp.Text) + "', `Description` = '', `gid` = " + grpId + "  WHERE `id` = " + subgroupId + "", "Subgroup updated sucessfully");
                Close();
            }

            Cmb_accgrp.Text = "";
            Txt_subGrp.Text = "";
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
