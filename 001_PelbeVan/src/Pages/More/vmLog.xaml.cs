/*
 * Lists up to 500 poslog rows for the current branch scope, newest id first, loading them each
 * time the button is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows.Controls.Primitives;
using MySqlConnector;
using ZendeRix.cs;
using PelbeVan.cs;
using ZendeRix.Models.Sealed;

namespace PelbeVan.Pages.More;

/// <summary>
/// Interaction logic for vmLog.xaml
/// </summary>
public partial class vmLog : Page
{
    public vmLog()
    {
        InitializeComponent();
    }

    private async void Button_Click_183(object sender, RoutedEventArgs e)
    {
        // Each click binds a new empty collection before streaming, so earlier results are
        // replaced and rows appear as they arrive.
        var _list = new ObservableCollection<Poslog>();
        this.logsss.DataContext = _list;

        // The branch filter is a condition built on outlet_id; a NULL id or date becomes null, and
        // a NULL work or invoice becomes an empty string.
        await foreach (var ob in PelbeVanDb.MySQLStreamAsync
            (
            "SELECT * from poslog WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + " ORDER BY id DESC LIMIT 500",
             r => new Poslog
             {
                 Id = r["id"] is not DBNull ? r.GetInt32("id") : null,
                 Work = r["work"] is not DBNull ? r["work"].ToString()! : "",
                 Invoice = r["invoice"] is not DBNull ? r["invoice"].ToString()! : "",
                 Date = r["date"] is not DBNull ? r.GetDateTime("date") : null,
             }
            ))
        {
            _list.Add(ob);
        }
    }
}
