/*
 * Lets the user pick the interface language. The nested view model is the control's data context;
 * it starts from the saved setting and lists the choices from SettingsModel.TranslateLanguages.
 */
using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.Models;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for UC_ChangeLanguage.xaml
    /// </summary>
    public partial class UC_ChangeLanguage : UserControl
    {
        public UC_ChangeLanguageVM VM = new UC_ChangeLanguageVM();
        public UC_ChangeLanguage()
        {
            InitializeComponent();
            this.DataContext = VM;
        }
        public class UC_ChangeLanguageVM : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            private string _language = Properties.Settings.Default.selectedlanguage;
            public string SelectedLanguage
            {
                get { return _language; }
                set
                {
                    // Setting the same value returns early, so there is no change notification, no
                    // settings save and no language switch.
                    if(_language == value)
                    {
                        return;
                    }
                    _language = value;
                    OnSelectedLanguage();
                }
            }
            /// <summary>
            /// Notifies the binding, saves the choice to user settings, then applies it through
            /// App.ChangeLanguage; that last step is skipped when the running application is not of
            /// type App.
            /// </summary>
            private void OnSelectedLanguage()
            {
                OnPropertyChanged(nameof(SelectedLanguage));
                Properties.Settings.Default.selectedlanguage = SelectedLanguage;
                Properties.Settings.Default.Save();
                if (Application.Current is App app)
                {
                    app.ChangeLanguage(SelectedLanguage);
                }
            }
            /// <summary>
            /// Reads SettingsModel.TranslateLanguages on every get and keeps no list of its own.
            /// </summary>
            public List<LanguagesModel> Languages { get => SettingsModel.TranslateLanguages; }

        }
    }
}
