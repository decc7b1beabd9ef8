namespace PelbeVan.UI.Dashbord;

using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public partial class WidgetValtero : UserControl
{
    private CancellationTokenSource _pollCts;

    public WidgetValtero()
    {
        InitializeComponent();
        DataContext = SettingsModel._PelbevanSet;
        Unloaded += (s, args) => _pollCts?.Cancel();
    }

    private void NumericOnly(object sender, TextCompositionEventArgs e)
    {
        // IsTextNumeric returns true when any character is outside 0-9 and '.', so that input is
        // rejected. The number of dots is not limited.
        e.Handled = IsTextNumeric(e.Text);
    }

    private static bool IsTextNumeric(string str)
    {
        Regex reg = new Regex("[^0-9.]");
        return reg.IsMatch(str);
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e) 
    {
        if (SettingsModel._PelbevanSet.ecom.valtero.valtero) 
        { 
            _pollCts?.Cancel();
            _pollCts = new CancellationTokenSource();
            CancellationToken token = _pollCts.Token;
            DateTime currentTime = DateTime.Now;
            DateTime future = currentTime.AddSeconds(SettingsModel._PelbevanSet.ecom.valtero.jheelintervel);

            // Neither time is updated inside the loop. A positive jheelintervel therefore keeps
            // polling at that interval until the control is unloaded, and zero or negative never enters the loop.
            while (future > currentTime && !token.IsCancellationRequested)
            {
                PelbeVan.cs.PelbeVanMainHelper.valteroCheckOrders();
                await Task.Delay(SettingsModel._PelbevanSet.ecom.valtero.jheelintervel * 1000);
            }
        }
    }

    private void moveorderpage(object sender, RoutedEventArgs e)
    {
        // Navigate receives null when the menu has no ValteroOrder entry.
        PelbeVanMainHelper2.GetService().Navigate(PelbevanPref._runtime.Menu.Data.FirstOrDefault(x => x.Uri == MenuUri.ValteroOrder));
    }
}
