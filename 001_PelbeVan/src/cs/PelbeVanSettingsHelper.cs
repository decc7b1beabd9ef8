/*
 * Keeps the desktop's settings in a settings folder beside the program: database and general
 * settings as JSON, plus sticky notes, with print layouts listed from a print folder. The folder
 * helpers create their folder on each call, so every read and write can combine a file name
 * without checking first. Reading the general settings fills the shared SettingsModel._PelbevanSet
 * in place, and SetTheme and ApplyAppFontSize read that object, so the file should be read before
 * they run. A named mutex lets only one copy of the program run.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.cs
{
    /// <summary>
    /// The desktop's settings files (under settings/ of the program folder): the database settings
    /// MainJSONt.json, the general settings, sticky notes; the theme and font size; the one-instance rule.
    /// </summary>
    public class PelbeVanSettingsHelper : IPelbeVanSettingsHelper
    {
        public const string DbSettingsFile = "MainJSONt.json";
        public const string GeneralSettingsFile = "GeneralSettings.json";
        public const string StickyNotesFile = "StickyNotes.txt";

        /// <summary>
        /// Holds the mutex for the life of the process; the static reference keeps it reachable, so
        /// it is not collected and its handle closed while the program runs.
        /// </summary>
        private static Mutex _instanceMutex;

        public string SettingsBaseFolder()
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "settings");
            // CreateDirectory does nothing when the folder already exists, so each call just
            // returns the path.
            Directory.CreateDirectory(dir);
            return dir;
        }

        public string PrintBaseFolder()
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "print");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The database settings; an empty set when the file is missing or unreadable.</summary>
        public async Task<MySqlSettingsMain> ReadDBSettingsFile()
        {
            string path = Path.Combine(SettingsBaseFolder(), DbSettingsFile);
            if (!File.Exists(path))
                return new MySqlSettingsMain();
            try
            {
                var main = JsonConvert.DeserializeObject<MySqlSettingsMain>(await File.ReadAllTextAsync(path)) ?? new MySqlSettingsMain();
                // A file with stored connections but no working one (MysqlTemp without a host)
                // gets a copy of the first stored connection as its working connection.
                if (string.IsNullOrEmpty(main.MysqlTemp?.Host) && main.Mysql.Count > 0)
                    main.MysqlTemp = main.Mysql[0].ShallowCopy();
                return main;
            }
            catch (Exception ex)
            {
                // Any failure, such as malformed JSON, is shown as debug output and answered with
                // an empty set, the same result as a missing file.
                MessageBox2.GetService().Debug(ex.Message, "ReadDBSettingsFile");
                return new MySqlSettingsMain();
            }
        }

        /// <summary>Writes the loaded database settings (SettingsModel._mySql) to MainJSONt.json.</summary>
        public async Task CreateDbConnectionFile()
        {
            // With nothing loaded, an empty settings set is written, which replaces whatever the
            // file held.
            var main = SettingsModel._mySql ?? new MySqlSettingsMain();
            await File.WriteAllTextAsync(Path.Combine(SettingsBaseFolder(), DbSettingsFile),
                JsonConvert.SerializeObject(main, Formatting.Indented));
        }

        /// <summary>Loads the general settings into SettingsModel._PelbevanSet (defaults when there is no file).</summary>
        public void ReadGeneralSettingsFile()
        {
            string path = Path.Combine(SettingsBaseFolder(), GeneralSettingsFile);
            // Without a file, _PelbevanSet keeps the values it already has.
            if (!File.Exists(path))
                return;
            try
            {
                // PopulateObject sets only the properties found in the file, and the rest keep
                // their current values. The shared object stays the same instance, so code holding
                // a reference to it sees the loaded values.
                JsonConvert.PopulateObject(File.ReadAllText(path), SettingsModel._PelbevanSet, ZendeRixHelper.JsonSettings);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "ReadGeneralSettingsFile");
            }
        }

        public async Task SaveGeneralSettings(SettingsModel.MSet mainSettings)
        {
            // A null argument saves the current shared settings instead.
            await File.WriteAllTextAsync(Path.Combine(SettingsBaseFolder(), GeneralSettingsFile),
                JsonConvert.SerializeObject(mainSettings ?? SettingsModel._PelbevanSet, Formatting.Indented));
        }

        /// <summary>Light or dark, as the settings say.</summary>
        public void SetTheme()
        {
            var app = Application.Current;
            if (app == null) return;
            var theme = SettingsModel._PelbevanSet.IsDarkTheme ? Wpf.Ui.Controls.ApplicationTheme.Dark : Wpf.Ui.Controls.ApplicationTheme.Light;
            // Both theme libraries' dictionaries are switched, so controls from either library
            // follow the same light or dark choice; other merged dictionaries are left alone.
            foreach (var d in app.Resources.MergedDictionaries.OfType<Wpf.Ui.Controls.ThemesDictionary>())
                d.Theme = theme;
            foreach (var d in app.Resources.MergedDictionaries.OfType<MaterialDesignThemes.Wpf.BundledTheme>())
                d.BaseTheme = SettingsModel._PelbevanSet.IsDarkTheme ? MaterialDesignThemes.Wpf.BaseTheme.Dark : MaterialDesignThemes.Wpf.BaseTheme.Light;
        }

        /// <summary>The customer display's body size is the program's base font size (12 = WPF's default).</summary>
        public void ApplyAppFontSize()
        {
            var app = Application.Current;
            if (app == null) return;
            int size = SettingsModel._PelbevanSet.custDisplayBodyFontSize;
            // WPF font sizes are doubles. A setting of 16 becomes 16.0, while 0 or a negative
            // value falls back to 12.
            app.Resources["AppFontSize"] = (double)(size > 0 ? size : 12);
        }

        /// <summary>One PelbeVan per install: a second start brings nothing up and ends.</summary>
        public void AllowMultiplePelbeVanInstances()
        {
            // first is true only for the call that created the mutex. The Local\ prefix limits the
            // name to the current session, so another signed-in session can run its own copy.
            _instanceMutex = new Mutex(true, "Local\\PelbeVan.Instance", out bool first);
            if (!first)
            {
                MessageBox2.GetService().Show("PelbeVan is already running.", "PelbeVan");
                Application.Current?.Shutdown();
            }
        }

        public bool OpenSettings(bool OpenNewWindow)
        {
            // OpenNewWindow is not used: the settings page always opens through the menu, and the
            // result is always true.
            PelbeVanMainHelper.MenuLoad(new MenuDatas { Submenu = "Settings" }, "Settings", true);
            return true;
        }

        public void SaveStickyNotes(string notes)
            => File.WriteAllText(Path.Combine(SettingsBaseFolder(), StickyNotesFile), notes ?? "");

        public async Task<string> ReadStickyNotes()
        {
            string path = Path.Combine(SettingsBaseFolder(), StickyNotesFile);
            return File.Exists(path) ? await File.ReadAllTextAsync(path) : "";
        }

        /// <summary>
        /// A null pattern falls back to *.json; only file names come back, sorted by name.
        /// </summary>
        public Task<string[]> GetAvailablePrintFiles(string searchPattern = "*.json")
            => Task.FromResult(Directory.GetFiles(PrintBaseFolder(), searchPattern ?? "*.json")
                .Select(Path.GetFileName).OrderBy(n => n).ToArray());

        /// <summary>Asks the user for the export layout of a report; the settings come back unchanged when cancelled.</summary>
        public Task<ReportExportSettings> GetReportExportSettings(ReportExportSettings _settings, List<ReportDataNode>? dataNodes = null)
        {
            var dialog = new UI.reports.ReportExportSettingsDialog(_settings, dataNodes);
            PelbeVanMainHelper.ShowInDialog(dialog);
            // The same object that was passed in comes back, so the caller gets whatever the
            // dialog wrote into it.
            return Task.FromResult(_settings);
        }
    }
}
