using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Constants;

namespace ZendeRix.VM
{
    /// <summary>
    /// The program's update state, shared by the update button and the About page: checks the
    /// update server, downloads (stages) a newer build next to the program for the updater
    /// (PelbeVan_UpdaterV2.exe) to install, and restarts into the updater when asked.
    /// The staged files are the updater's own: PelbeVanLatest.zip and BuildDetails.txt marked as
    /// downloaded, so the updater offers "INSTALL NOW".
    /// </summary>
    public sealed class AppUpdateVM : INotifyPropertyChanged
    {
        /// <summary>The update server the updater reads too.</summary>
        private const string BaseUrl = "http://update.updater-host.example/";
        private const string ZipName = "PelbeVanLatest.zip";
        private const string DetailsFile = "BuildDetails.txt";
        private const string UpdaterExe = "PelbeVan_UpdaterV2.exe";

        public static AppUpdateVM Instance { get; } = new AppUpdateVM();

        private bool _isDownloading, _isReady;
        private double _progress;
        private string _versionLabel = "";
        private string _releaseNotes = "";

        private AppUpdateVM() { }

        private static string Dir => AppContext.BaseDirectory;

        /// <summary>A newer build is being downloaded.</summary>
        public bool IsDownloading
        {
            get => _isDownloading;
            private set { _isDownloading = value; OnPropertyChanged(); }
        }

        /// <summary>A newer build is staged; restarting installs it.</summary>
        public bool IsReady
        {
            get => _isReady;
            private set { _isReady = value; OnPropertyChanged(); }
        }

        /// <summary>Download progress, 0 to 1.</summary>
        public double Progress
        {
            get => _progress;
            private set { _progress = value; OnPropertyChanged(); }
        }

        /// <summary>The version being downloaded or staged.</summary>
        public string VersionLabel
        {
            get => _versionLabel;
            private set { _versionLabel = value; OnPropertyChanged(); }
        }

        /// <summary>The staged build's change log; empty when there is none.</summary>
        public string ReleaseNotes
        {
            get => _releaseNotes;
            private set { _releaseNotes = value; OnPropertyChanged(); }
        }

        /// <summary>PelbeVan is closing to let the updater install the staged build.</summary>
        public bool RestartRequested { get; private set; }

        /// <summary>
        /// Asks the update server for the current build and, when it is newer than this one,
        /// downloads it. Returns without change when this build is current or an update is
        /// already downloading or staged; a failure throws.
        /// </summary>
        public async Task CheckAndStageAsync()
        {
            if (IsDownloading || IsReady) return;

            using var http = new HttpClient();
            var details = JObject.Parse(await http.GetStringAsync(BaseUrl + "updates.json"));
            if (details["ActiveUpdate"] is not JObject active)
                throw new InvalidOperationException("The update server sent no current version.");

            if ((active.Value<int?>("build") ?? 0) <= BuildInfo.Number) return;
            var url = active.Value<string?>("download_url");
            if (string.IsNullOrWhiteSpace(url))
                throw new InvalidOperationException("The update server sent no download address.");

            VersionLabel = active.Value<string?>("version") ?? "";
            ReleaseNotes = active.Value<string?>("changelog") ?? "";
            Progress = 0;
            IsDownloading = true;
            try
            {
                var part = Path.Combine(Dir, ZipName + ".part");
                using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    long? total = response.Content.Headers.ContentLength;
                    await using var source = await response.Content.ReadAsStreamAsync();
                    await using var target = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read));
                        done += read;
                        if (total > 0) Progress = (double)done / total.Value;
                    }
                }
                File.Move(part, Path.Combine(Dir, ZipName), true);

                // The updater's record: downloaded, not yet installed.
                active["IsDownloaded"] = true;
                active["IsUpdated"] = false;
                active["updated_on"] = DateTime.Now;
                active["next_check_on"] = DateTime.Today.AddDays(1);
                await File.WriteAllTextAsync(Path.Combine(Dir, DetailsFile),
                    JsonConvert.SerializeObject(new JObject { ["ActiveUpdate"] = active }, Formatting.Indented));

                Progress = 1;
                IsReady = true;
            }
            finally
            {
                IsDownloading = false;
            }
        }

        /// <summary>
        /// Starts the updater and closes PelbeVan so the staged build can be installed.
        /// Returns null when the restart went ahead, otherwise the reason it did not.
        /// </summary>
        public string? RestartToUpdate()
        {
            if (!IsReady) return "No update is ready to install.";
            var updater = Path.Combine(Dir, UpdaterExe);
            if (!File.Exists(updater)) return "The updater (" + UpdaterExe + ") was not found in " + Dir;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(updater)
                {
                    WorkingDirectory = Dir,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                return "The updater could not be started: " + ex.Message;
            }
            RestartRequested = true;
            System.Windows.Application.Current?.Shutdown();
            return null;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
