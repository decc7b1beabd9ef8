/*
 * Page that only loads its XAML content and has no logic of its own.
 */
using Newtonsoft.Json;
using PelbeVan.cs;
using PelbeVan.Sales;
using PelbeVan.UI.CRM;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Crm;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.CRM
{
    public partial class CustemerMarge : Page
    {
        public CustemerMarge()
        {
            InitializeComponent();
        }
    }
}
