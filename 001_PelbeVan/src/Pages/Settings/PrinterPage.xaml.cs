/*
 * Printer template settings page that expects its SettingsVM DataContext to be set from outside.
 * On load it has the view model read the template files. The open and delete buttons in each
 * template row run the matching view model command on that row's template.
 */
using System;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM;
using System.Windows.Input;

namespace PelbeVan.Pages.Settings
{
    public partial class PrinterPage : Page
    {
        public PrinterPage()
        {
            InitializeComponent();
            // Loaded can fire each time the page is shown again, and every time it reloads the
            // template files.
            this.Loaded += async (_, _) =>
            {
                if (DataContext is SettingsVM vm)
                    await vm.PrintTemplatesList.LoadTemplateFiles();
            };
        }

        private void OpenPrnFile_Click(object sender, RoutedEventArgs e)
         => InvokePrnFileCommand(sender, vm => vm.OpenPrnFile);

        private void DeletePrnFile_Click(object sender, RoutedEventArgs e)
            => InvokePrnFileCommand(sender, vm => vm.DeletePrnFile);

        /// <summary>
        /// The clicked element's DataContext is the row's PrintTemplate. The click is ignored if
        /// either data context has the wrong type or CanExecute refuses the template.
        /// </summary>
        private void InvokePrnFileCommand(object sender, Func<SettingsVM, ICommand> pick)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PrintTemplate template &&
                DataContext is SettingsVM vm)
            {
                var cmd = pick(vm);
                if (cmd.CanExecute(template))
                    cmd.Execute(template);
            }
        }
    }
}
