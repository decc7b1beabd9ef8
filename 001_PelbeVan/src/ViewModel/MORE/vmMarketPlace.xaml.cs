/*
 * Displays print templates held by a MarketPlaceVM, which serves as the control's DataContext. One
 * button asks the VM to fetch the templates. Each listed template has its own download and preview
 * buttons.
 */
using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.PrintDesignModel;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM.Sales;
using static ZendeRix.VM.Sales.MarketPlaceVM;

namespace PelbeVan.ViewModel.MORE
{
    /// <summary>
    /// Interaction logic for vmMarketPlace.xaml
    /// </summary>
    public partial class vmMarketPlace : UserControl
    {
        public MarketPlaceVM VM = new MarketPlaceVM();
        public vmMarketPlace()
        {
            InitializeComponent();
            this.DataContext = VM;
        }

        private void listMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listMenu.SelectedValue == null) return;
            string si = listMenu.SelectedValue.ToString();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            VM.GetPrintTemplates();
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the template row it sits in; if that is not a
            // PrintTemplateMd, the as cast leaves the selection null.
            VM.SelectedPrintTemplate = (sender as Button).DataContext as PrintTemplateMd;
            // The clicked template is stored as the selection first, and then SavePrintTemplate is
            // called.
            VM.SavePrintTemplate();
        }

        private void btnPreview_Click(object sender, RoutedEventArgs e)
        {
            VM.SelectedPrintTemplate = (sender as Button).DataContext as PrintTemplateMd;
            // The preview path follows the same order as download: store the selection, then call
            // the VM.
            VM.OpenPrintTemplatePreview();
        }
    }
}
