/*
 * Code-behind for a search control that only loads its XAML layout and defines no handlers or
 * state.
 */
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using System.Windows;

namespace PelbeVan.UI.SearchUi
{
    public partial class MenuSearchItems : UserControl
    {
        public MenuSearchItems()
        {
            InitializeComponent();
        }
        
    }
}
