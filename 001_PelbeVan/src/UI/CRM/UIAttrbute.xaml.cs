/*
 * Shows one customer attribute, taking the shared CusMoreLis from Tag on Loaded. The edit button
 * finds the attribute whose idx matches the idx box, hands it to addCos.EditAttrribute, and then
 * removes it from the list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using PelbeVan.cs;
using Newtonsoft.Json;
using static ZendeRix.Models.ItemsModel;


namespace PelbeVan.UI.CRM
{
    /// <summary>
    /// Interaction logic for UIAttrbute.xaml
    /// </summary>
    public partial class UIAttrbute : UserControl
    {

        CusMoreLis _cuslis = new CusMoreLis();
        public UIAttrbute()
        {
            InitializeComponent();
            
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            // All with an always-true predicate visits every match, so with duplicates the last
            // one becomes atrib, and with no match atrib keeps its earlier value.
            _cuslis.attribute.Where(x => idx.Text == x.idx.ToString()).All(x => { _cuslis.atrib = x; return true; });
            addCos a = new addCos("");
            a.EditAttrribute(_cuslis.atrib);    
            // Removes the attribute from the list after handing it to the editor.
            _cuslis.attribute.Remove(_cuslis.atrib);
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _cuslis = Tag as CusMoreLis;    
        }
    }
}
