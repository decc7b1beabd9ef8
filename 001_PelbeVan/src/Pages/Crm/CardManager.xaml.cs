/*
 * Connects a card-manager view model to the shared card reader hub while the page is shown. On
 * load it hooks the view model's callbacks, starts a capture that passes each read's raw text to
 * the view model, and subscribes to seen-card events for the status lines. On unload it releases
 * the capture and unsubscribes.
 */
using System;
using PelbeVan.cs.Cards;
using ZendeRix.VM.Crm;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.CRM
{
    public partial class CardManager : Page
    {
        IDisposable? _capture;

        public CardManager()
        {
            InitializeComponent();

            Loaded += async (_, _) =>
            {
                var vm = DataContext as CardManagerVM;
                // Without a CardManagerVM nothing is wired, not even the capture.
                if (vm == null) return;
                vm.CardsChanged = CardReaderHub.RefreshKnownAsync;
                vm.ReaderSettingsSaved = () =>
                {
                    CardReaderHub.ApplySettings();
                    ShowReaders();
                };

                // The ??= keeps a repeated Loaded from opening a second capture.
                _capture ??= CardReaderHub.Capture(async read =>
                {
                    if (DataContext is CardManagerVM v) await v.OnCardRead(read.Raw);
                    return true;
                }, true);
                CardReaderHub.CardSeen += OnCardSeen;
                ShowReaders();
                await vm.LoadData();
            };

            Unloaded += (_, _) =>
            {
                _capture?.Dispose();
                // Clearing the field lets the next Loaded start a fresh capture.
                _capture = null;
                CardReaderHub.CardSeen -= OnCardSeen;
            };
        }

        void OnCardSeen(CardRead read)
        {
            // Any source other than "pcsc" is labelled a keyboard-type reader.
            var how = read.Source == "pcsc" ? "NFC reader" : "keyboard-type reader";
            txtLastRead.Text = $"Last read: {read.Raw.Trim()} ({how}) at {DateTime.Now:hh:mm:ss tt}";
            ShowReaders();
        }

        void ShowReaders()
        {
            var pcsc = CardReaderHub.PcscReaders;
            // The settings switch is checked before the reader count.
            txtReaders.Text = !CardReaderHub.Settings.Pcsc
                ? "PC/SC readers are off."
                : pcsc.Count == 0
                    ? "No PC/SC reader connected. Keyboard-type readers are found when a card is read."
                    : "PC/SC: " + string.Join(", ", pcsc);
        }
    }
}
