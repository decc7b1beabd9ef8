/*
 * Declares the settings contract: theme and font application, database connection and general
 * settings files, sticky notes, print files and report export settings, plus one default method
 * built on OpenSettings.
 */
using ZendeRix.Models;

namespace ZendeRix.cs
{
    public interface IPelbeVanSettingsHelper
    {
        void SetTheme();
        void ApplyAppFontSize();

        Task CreateDbConnectionFile();

        Task SaveGeneralSettings(SettingsModel.MSet mainSettings);

        Task<MySqlSettingsMain> ReadDBSettingsFile();

        void ReadGeneralSettingsFile();

        bool OpenSettings(bool OpenNewWindow);

        void SaveStickyNotes(string notes);

        Task<string> ReadStickyNotes();

        void AllowMultiplePelbeVanInstances();

        Task<string[]> GetAvailablePrintFiles(string searchPattern = "*.json");

        Task<ReportExportSettings> GetReportExportSettings(ReportExportSettings _settings, List<ReportDataNode>? dataNodes = null);
        string PrintBaseFolder();
        string SettingsBaseFolder();

        /// <summary>
        /// A default interface method, so implementers get it without writing it; it passes false
        /// to OpenSettings and discards the bool result.
        /// </summary>
        public void OpenAboutSettings()
        {
            OpenSettings(false);
        }
    }
}
