/*
 * Change hooks for the model's generated observable properties re-raise notifications for derived
 * flags, keep the Syc and SycDown switches mutually exclusive, and restart the sync loop once for
 * each change that reaches it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using System;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet : ObservableObject, IDisposable
        {
            partial void OnBcdTypeChanged(string value)
            {
                OnPropertyChanged(nameof(BcdIsLed));
            }

            partial void OnSycChanged(bool value)
            {
                // Turning Syc on while SycDown is on clears SycDown. That nested change runs
                // OnSycDownChanged(false), which restarts the loop, so returning here avoids a
                // second restart.
                if (value && SycDown)
                {
                    SycDown = false;
                    return;
                }

                SyncDB.RestartSyncLoop();
            }

            partial void OnSycDownChanged(bool value)
            {
                // Same rule as OnSycChanged, in the other direction.
                if (value && Syc)
                {
                    Syc = false;
                    return;
                }

                SyncDB.RestartSyncLoop();
            }

            partial void OnPaytmPosEnabledChanged(bool value) => OnPropertyChanged(nameof(CardPosEnabled));

            partial void OnPineLabsEnabledChanged(bool value)
            {
                OnPropertyChanged(nameof(CardPosEnabled));
                // Any exception from refreshing QR providers is swallowed, so the toggle and its
                // CardPosEnabled notification still take effect.
                try { RefreshQrProviders(); } catch { }
            }

            partial void OnGeideaEnabledChanged(bool value) => OnPropertyChanged(nameof(CardPosEnabled));
        }
    }
}
