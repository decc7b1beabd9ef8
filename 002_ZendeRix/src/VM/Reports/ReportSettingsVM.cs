using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.Models;

namespace ZendeRix.VM.Reports
{
    /// <summary>
    /// The export layout dialog of a report (001 UI/reports/ReportExportSettingsDialog): the user
    /// edits a copy of the settings; Save writes the copy back into the settings the caller passed
    /// and closes with true, Cancel closes with false and leaves them as they were. The columns
    /// start from the report's columns (<c>dataNodes</c>) when the settings carry none yet.
    /// </summary>
    public class ReportSettingsVM
    {
        private readonly ReportExportSettings _original;

        /// <summary>The copy the dialog edits.</summary>
        public ReportExportSettings Settings { get; }

        /// <summary>True once the dialog was closed with Save.</summary>
        public bool DialogResult { get; private set; }

        /// <summary>Asks the view to close its window with the given result.</summary>
        public event Action<bool> CloseDialogRequested;

        public ReportSettingsVM(ReportExportSettings settings, List<ReportDataNode> dataNodes = null)
        {
            _original = settings ?? new ReportExportSettings();
            Settings = JsonConvert.DeserializeObject<ReportExportSettings>(JsonConvert.SerializeObject(_original)) ?? new ReportExportSettings();
            if (Settings.Columns.Count == 0 && dataNodes != null)
                Settings.Columns = JsonConvert.DeserializeObject<List<ReportDataNode>>(JsonConvert.SerializeObject(dataNodes)) ?? new();
        }

        public ICommand SaveCommand => new RelayCommand(Save);

        public ICommand CancelCommand => new RelayCommand(() => Close(false));

        private void Save()
        {
            // Every setting is copied back, so the caller's object carries the edits.
            foreach (var p in typeof(ReportExportSettings).GetProperties())
                if (p.CanRead && p.CanWrite) p.SetValue(_original, p.GetValue(Settings));
            Close(true);
        }

        private void Close(bool result)
        {
            DialogResult = result;
            CloseDialogRequested?.Invoke(result);
        }
    }
}
