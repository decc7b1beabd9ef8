using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM
{
    /// <summary>
    /// The settings screens: the settings password that guards them (MSet.SettingsPassword) and
    /// the print template files of the print folder (the printer page opens and deletes the
    /// label-printer .prn files).
    /// </summary>
    public partial class SettingsVM : ObservableObject
    {
        public SettingsVM()
        {
            OpenPrnFile = new CommunityToolkit.Mvvm.Input.RelayCommand<PrintTemplate>(OpenPrn, IsPrn);
            DeletePrnFile = new AsyncRelayCommand<PrintTemplate>(DeletePrnAsync, IsPrn);
            UnlockCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => Unlock());
        }

        /// <summary>The password typed to open the settings.</summary>
        [ObservableProperty] public partial string EnteredPassword { get; set; } = "";

        /// <summary>True while a settings password is set and has not been entered.</summary>
        [ObservableProperty] public partial bool IsLocked { get; set; }

        /// <summary>The template files of the print folder.</summary>
        public PrintTemplateFileList PrintTemplatesList { get; } = new();

        public ICommand OpenPrnFile { get; }
        public ICommand DeletePrnFile { get; }
        public ICommand UnlockCommand { get; }

        /// <summary>Each time the settings open they are locked again when a settings password is set.</summary>
        public void OnSettingsWindowOpen()
        {
            IsLocked = !string.IsNullOrEmpty(SettingsModel._PelbevanSet.SettingsPassword);
        }

        /// <summary>Opens the settings when the entered password is the settings password; a wrong one is told and cleared.</summary>
        public bool Unlock()
        {
            if (!IsLocked) return true;
            if (EnteredPassword == SettingsModel._PelbevanSet.SettingsPassword)
            {
                IsLocked = false;
                EnteredPassword = "";
                return true;
            }
            EnteredPassword = "";
            MessageBox2.GetService().ShowE("Wrong password", "Settings");
            return false;
        }

        static bool IsPrn(PrintTemplate? template)
            => template != null && template.path.EndsWith(".prn", StringComparison.OrdinalIgnoreCase);

        /// <summary>Opens the .prn file with the program Windows uses for it.</summary>
        void OpenPrn(PrintTemplate? template)
        {
            if (!IsPrn(template)) return;
            if (!File.Exists(template!.path))
            {
                MessageBox2.GetService().ShowE("File not found: " + template.fileName, "Print template");
                return;
            }
            PelbeVanHelper2.GetService().OpenFile(template.path);
        }

        /// <summary>Deletes the .prn file after the user agrees, and drops it from the list.</summary>
        async Task DeletePrnAsync(PrintTemplate? template)
        {
            if (!IsPrn(template)) return;
            var answer = await MessageBox2.GetService().ShowQuestion("Delete " + template!.fileName + "?", "Print template");
            if (answer != MessageBoxResult.Yes) return;
            try
            {
                if (File.Exists(template.path)) File.Delete(template.path);
                PrintTemplatesList.Templates.Remove(template);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Print template");
            }
        }
    }

    /// <summary>The print template files (designs "*.json" and label formats "*.prn") in the print folder.</summary>
    public class PrintTemplateFileList
    {
        public ObservableCollection<PrintTemplate> Templates { get; } = new();

        /// <summary>Refills Templates from the print folder, in file-name order (the folder is read off the UI thread).</summary>
        public async Task LoadTemplateFiles()
        {
            string folder = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
            var files = await Task.Run(() =>
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return new List<PrintTemplate>();
                return Directory.GetFiles(folder, "*.json", SearchOption.TopDirectoryOnly)
                    .Concat(Directory.GetFiles(folder, "*.prn", SearchOption.TopDirectoryOnly))
                    .OrderBy(x => Path.GetFileName(x), StringComparer.OrdinalIgnoreCase)
                    .Select(file => new PrintTemplate
                    {
                        path = file,
                        fileName = Path.GetFileName(file),
                        modified = File.GetLastWriteTime(file).ToString("yyyy-MM-dd hh:mm tt")
                    })
                    .ToList();
            });
            Templates.Clear();
            foreach (var t in files) Templates.Add(t);
        }
    }
}
