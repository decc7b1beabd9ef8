/*
 * A manager-password control hands its view model callbacks to close its host window, focus the
 * password box and select its text. While loaded, it also lets a badge read approve through the
 * view model.
 */
using MySql.Data.MySqlClient;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Utilities
{
    /// <summary>
    /// Interaction logic for ManagerPassword.xaml
    /// </summary>
    public partial class ManagerPassword : UserControl
    {
        private IDisposable _badge;

        public ManagerPassword(ManagerPasswordVM VM)
        {
            DataContext = VM;
            InitializeComponent();
            VM.CloseFn = () =>
            {
                this.CloseTheWindow();
            };
            VM.FocusFn = () =>
            {
                txtMngPass.Focus();
            };
            VM.SelectAllFn = () =>
            {
                txtMngPass.SelectAll();
            };

            // A manager badge approves the same as the manager password; either is the manager's own credential.
            Loaded += (_, __) =>
            {
                // The ??= stops a second capture from starting if Loaded fires again before
                // Unloaded.
                _badge ??= PelbeVan.cs.Cards.CardReaderHub.Capture(async read =>
                {
                    await VM.ApproveWithCard(read.Raw);
                    return true;
                }, anyBurst: true);
            };
            // Clearing the field lets the next Loaded start a fresh capture.
            Unloaded += (_, __) => { _badge?.Dispose(); _badge = null; };

        }
        private void CloseTheWindow()
        {
            // If the control has no host window, GetWindow returns null and nothing is closed.
            Window parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
            {
                parentWindow.Close();
            }
        }
    }
}
