/*
 * Opens and closes a 400-pixel sales column from a button, using the button's current style as the
 * state.
 */
using Microsoft.Win32;
using PelbeVan.Controls;
using PelbeVan.CRM;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Crm;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Crm
{
    public partial class LeadsReport : Page
    {
        public LeadsReport()
        {
            InitializeComponent();
            // Runs one toggle at construction, so the starting width depends on the style the
            // button has after InitializeComponent.
            ShowHideGrid();
            Loaded += LeadsReport_Loaded;
        }

        private void LeadsReport_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void ShowHideGrid()
        {
            // Compares the style by reference with the resource: RightIconButton means open, so
            // the column collapses and the style switches.
            if (salescolbtn.Style == salescolbtn.FindResource("RightIconButton"))
            {
                col2sales.Width = new GridLength(0);
                salescolbtn.Style = FindResource("LeftIconButton") as Style;
            }
            else
            {
                col2sales.Width = new GridLength(400);
                salescolbtn.Style = FindResource("RightIconButton") as Style; ;
            }
        }

        private void Button_Click_11(object sender, RoutedEventArgs e)
        {
            ShowHideGrid();

        }
    }
}
