/*
 * Embeds a data-source picker in report screens by inspecting the view model through reflection.
 * It hides itself when the view model shows its own archive section or exposes no reload command.
 * Otherwise it wraps the view model in a ReportDataSource and is visible only when archives exist.
 * Picking an option switches the source, publishes archive sources through the shared static
 * ActiveOnScreen, and reruns the view model's reload or search command.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Reports;

namespace PelbeVan.UI.reports
{
    /// <summary>Selector de origen embebido en las pantallas de informes</summary>
    public partial class UC_ReportDataSource : UserControl
    {
        private ReportDataSource _source;

        public UC_ReportDataSource()
        {
            InitializeComponent();
            // Only reattaches; publishing happens on Loaded and after a selection.
            DataContextChanged += (_, _) => Attach();
            Loaded += (_, _) =>
            {
                Attach();
                Publish();
            };
            Unloaded += (_, _) =>
            {
                // Clears the shared value only when it still holds this control's source, so
                // another instance's source is kept.
                if (ReportDataSource.ActiveOnScreen == _source) ReportDataSource.ActiveOnScreen = null;
            };
        }

        private void Attach()
        {
            var vm = DataContext;
            if (vm == null || HasOwnArchivePicker(vm) || ReloadCommand(vm) == null)
            {
                _source = null;
                PART_Root.DataContext = null;
                Visibility = Visibility.Collapsed;
                return;
            }
            _source = ReportDataSource.For(vm);
            _source.Refresh();
            PART_Root.DataContext = _source;
            Visibility = _source.HasArchives ? Visibility.Visible : Visibility.Collapsed;
        }

        private static bool HasOwnArchivePicker(object vm)
        {
            foreach (var name in new[] { "ShowArchivedDatabaseSection", "ShowArchivedInvoiceDatabaseSection" })
            {
                var p = vm.GetType().GetProperty(name);
                // A property counts only when it is typed bool and currently true.
                if (p?.PropertyType == typeof(bool) && p.GetValue(vm) is true) return true;
            }
            return false;
        }

        private void Publish()
        {
            if (_source?.IsArchive == true) ReportDataSource.ActiveOnScreen = _source;
            else if (ReportDataSource.ActiveOnScreen == _source || _source == null) ReportDataSource.ActiveOnScreen = null;
        }

        private async void SourceButton_Click(object sender, RoutedEventArgs e)
        {
            if (_source == null) return;
            // The flyout opens before the spans finish loading.
            SourceFlyout.IsOpen = true;
            await _source.LoadSpansAsync();
        }

        private async void Option_Click(object sender, RoutedEventArgs e)
        {
            if (_source == null || (sender as FrameworkElement)?.DataContext is not ReportDataSourceOption option) return;
            SourceFlyout.IsOpen = false;
            try
            {
                // A false result stops here, with nothing published or reloaded.
                if (!await _source.SelectAsync(option)) return;
                Publish();
                await ReloadAsync(DataContext);
            }
            catch (Exception ex)
            {
                // Errors from switching or reloading are shown here, not thrown out of the async
                // void handler.
                MessageBox2.GetService().ShowE(ex.Message, "Report database", 2);
            }
        }

        private static ICommand ReloadCommand(object vm)
        {
            // ReloadBtn is tried before SearchBtn; the first non-null ICommand wins.
            foreach (var name in new[] { "ReloadBtn", "SearchBtn" })
            {
                var p = vm.GetType().GetProperty(name);
                if (p == null || !typeof(ICommand).IsAssignableFrom(p.PropertyType)) continue;
                if (p.GetValue(vm) is ICommand cmd) return cmd;
            }
            return null;
        }

        private static async Task ReloadAsync(object vm)
        {
            if (vm == null || ReloadCommand(vm) is not ICommand cmd) return;
            // Async commands are awaited; plain commands run only if CanExecute allows.
            if (cmd is IAsyncCommand asyncCmd) await asyncCmd.ExecuteAsync(null);
            else if (cmd.CanExecute(null)) cmd.Execute(null);
        }
    }
}
