/*
 * Shows a small updater window in the top right of the screen. It compares a locally stored build
 * record with a JSON manifest fetched over HTTP and offers to download and extract a newer
 * package. The constructor starts a 30-second auto-close countdown. On load, the nested view model
 * reads or creates BuildDetails.txt, fetches updates.json when needed, and decides whether to show
 * the grid or close. The button caption acts as the state that picks the next step: download, then
 * record write, then zip extraction. The window and view model share status text, caption and
 * enabled flag through data binding.
 */
using Newtonsoft.Json;
using RestSharp;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace PelbeVan_UpdaterV2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Root address for the manifest; CheckForVersionUpdates requests updates.json relative to
        /// it.
        /// </summary>
        private const string BaseUrl = "https://update.updater-host.example/";
        private DispatcherTimer closeTimer;
        /// <summary>
        /// Seconds left before the window closes itself; reset to 5 after a successful update.
        /// </summary>
        private int remainingTime = 30;
        /// <summary>
        /// Created as a field initializer, so it already exists when the constructor body calls
        /// InitializeTimer and writes a status message.
        /// </summary>
        private MainWindow.UpdaterVM VM = new MainWindow.UpdaterVM();

        public MainWindow()
        {
            InitializeComponent();
            PositionWindow();
            InitializeTimer();
            DataContext = VM;
        }

        /// <summary>
        /// When InitVM returns false (no record could be read or fetched, or no newer build), the
        /// window closes while the grid is still Hidden.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (await VM.InitVM())
                VM.GridVisibility = Visibility.Visible;
            else
                Close();
        }

        /// <summary>
        /// Ticks once per second from construction onward, so the countdown also runs while InitVM
        /// is still fetching data.
        /// </summary>
        private void InitializeTimer()
        {
            closeTimer = new DispatcherTimer();
            closeTimer.Interval = TimeSpan.FromSeconds(1d);
            closeTimer.Tick += new EventHandler(CloseTimer_Tick);
            closeTimer.Start();
            VM.StatusMessage = $"Closing in {remainingTime}s...";
        }

        private void CloseTimer_Tick(object? sender, EventArgs e)
        {
            // Starting from 30, the 30th tick brings the value to 0 and closes the window.
            --remainingTime;
            if (remainingTime <= 0)
            {
                closeTimer.Stop();
                Close();
            }
            else
                VM.StatusMessage = $"Closing in {remainingTime}s...";
        }

        /// <summary>
        /// The current caption decides which step a click performs; the countdown is paused while
        /// the step runs.
        /// </summary>
        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            closeTimer.Stop();
            VM.StatusMessage = "Starting update...";
            bool succeeded = false;
            // "INSTALL NOW" means the zip is already on disk, set either by InitVM or after a
            // download, so only extraction runs; a successful extraction sets the caption to
            // "FINISHED".
            if ((VM.ButtonContent ?? "") == "INSTALL NOW")
                succeeded = await VM.UnzipDownloaded();
            // A "FINISHED" caption, whether from the extraction just above or from an earlier
            // click, restarts a 5-second countdown; any other caption downloads from the manifest
            // URL, and that download also extracts.
            if ((VM.ButtonContent ?? "") == "FINISHED")
            {
                remainingTime = 5;
                closeTimer.Start();
            }
            else
                succeeded = await VM.DownloadFileAsync(VM.ServerVersionDetails?.ActiveUpdate.download_url, "PelbeVanLatest.zip");
            // On failure the countdown stays stopped, so the error in the status text remains
            // visible.
            if (!succeeded)
                return;
            remainingTime = 5;
            closeTimer.Start();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Places the window 30 units in from the top and right edges of the work area, which
        /// excludes the taskbar; it uses the Width set by InitializeComponent.
        /// </summary>
        private void PositionWindow()
        {
            Rect workArea = SystemParameters.WorkArea;
            this.Left = workArea.Right - this.Width - 30.0;
            this.Top = workArea.Top + 30.0;
        }

        /// <summary>
        /// Hovering over the grid pauses the countdown.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e) => closeTimer.Stop();

        /// <summary>
        /// Leaving the grid resumes the countdown from the current remainingTime.
        /// </summary>
        private void Grid_MouseLeave(object sender, MouseEventArgs e) => closeTimer.Start();

        /// <summary>
        /// View model bound as the DataContext; it holds the local and server version records and
        /// runs the fetch, download, extract and record-write steps.
        /// </summary>
        private class UpdaterVM : INotifyPropertyChanged
        {
            /// <summary>
            /// Guards CheckForLocalBuildNumber against running again while a call is in progress.
            /// </summary>
            private bool isLoading;
            private string _statusMessage = string.Empty;
            private string _buttonContent = "UPDATE NOW";
            private bool _buttonActive = true;
            private Visibility _gridVisibility = Visibility.Hidden;

            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            /// <summary>
            /// Each setter compares before assigning, so PropertyChanged fires only when the value
            /// actually changes.
            /// </summary>
            public string StatusMessage
            {
                get => this._statusMessage;
                set
                {
                    if (!(this._statusMessage != value))
                        return;
                    this._statusMessage = value;
                    this.OnPropertyChanged(nameof(StatusMessage));
                }
            }

            public string ButtonContent
            {
                get => this._buttonContent;
                set
                {
                    if (!(this._buttonContent != value))
                        return;
                    this._buttonContent = value;
                    this.OnPropertyChanged(nameof(ButtonContent));
                }
            }

            public bool ButtonActive
            {
                get => this._buttonActive;
                set
                {
                    if (this._buttonActive == value)
                        return;
                    this._buttonActive = value;
                    this.OnPropertyChanged(nameof(ButtonActive));
                }
            }

            public Visibility GridVisibility
            {
                get => this._gridVisibility;
                set
                {
                    if (this._gridVisibility == value)
                        return;
                    this._gridVisibility = value;
                    this.OnPropertyChanged(nameof(GridVisibility));
                }
            }

            /// <summary>
            /// Record read from BuildDetails.txt; it can become the same object as
            /// ServerVersionDetails (see InitVM and CheckForLocalBuildNumber).
            /// </summary>
            public MainWindow.UpdaterVM.VersionDetails? LocalVersionDetails { get; set; }

            public MainWindow.UpdaterVM.VersionDetails? ServerVersionDetails { get; set; }

            public int BuildNo { get; set; }

            /// <summary>
            /// Returns true when the window should stay open: the zip is ready to install, the
            /// downloaded zip has gone missing, or the server build is higher than the local one.
            /// </summary>
            public async Task<bool> InitVM()
            {
                if (LocalVersionDetails == null)
                    await CheckForLocalBuildNumber();
                if (LocalVersionDetails == null && ServerVersionDetails == null)
                    return false;
                // Already downloaded but not installed, and the zip is present: only installation
                // is offered. The local record becomes the server record so later writes persist
                // its flags.
                if (LocalVersionDetails != null && !LocalVersionDetails.ActiveUpdate.IsUpdated && LocalVersionDetails.ActiveUpdate.IsDownloaded && System.IO.File.Exists("PelbeVanLatest.zip"))
                {
                    ButtonContent = "INSTALL NOW";
                    ServerVersionDetails = LocalVersionDetails;
                    OnPropertyChanged("ServerVersionDetails");
                    return true;
                }
                // Marked downloaded but the zip is gone: fetches the manifest again and offers a
                // download, returning true even if that fetch fails.
                if (LocalVersionDetails != null && !LocalVersionDetails.ActiveUpdate.IsUpdated && LocalVersionDetails.ActiveUpdate.IsDownloaded && !System.IO.File.Exists("PelbeVanLatest.zip"))
                {
                    ButtonContent = "UPDATE NOW";
                    await CheckForVersionUpdates();
                    return true;
                }
                if (ServerVersionDetails == null)
                    await CheckForVersionUpdates();
                if (ServerVersionDetails == null)
                    return false;
                // Example: a first run stores build 0 locally, so a server build of 12 offers an
                // update. Equal builds fall through to false and the window closes.
                if (LocalVersionDetails != null && ServerVersionDetails != null)
                {
                    int serverBuild = ServerVersionDetails.ActiveUpdate.build;
                    int localBuild = LocalVersionDetails.ActiveUpdate.build;
                    if (serverBuild > localBuild)
                    {
                        ButtonContent = "UPDATE NOW";
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Loads the local record, or creates it from the manifest when BuildDetails.txt does
            /// not exist yet.
            /// </summary>
            public async Task CheckForLocalBuildNumber()
            {
                if (isLoading)
                    return;
                isLoading = true;
                try
                {
                    if (!System.IO.File.Exists("BuildDetails.txt"))
                    {
                        await CheckForVersionUpdates();
                        if (ServerVersionDetails == null)
                            return;
                        // Deep copy made by a JSON round trip; History is JsonIgnore, so the copy
                        // has none.
                        VersionDetails? serverCopy = JsonConvert.DeserializeObject<VersionDetails>(JsonConvert.SerializeObject(ServerVersionDetails));
                        // For a moment local and server are the same object. WriteVersionFile
                        // serializes ServerVersionDetails, so the file receives build 0 and
                        // cleared flags. Afterwards Server is restored from the copy with the real
                        // build, so InitVM compares the real build against 0.
                        LocalVersionDetails = ServerVersionDetails;
                        LocalVersionDetails.ActiveUpdate.build = 0;
                        LocalVersionDetails.ActiveUpdate.IsUpdated = false;
                        LocalVersionDetails.ActiveUpdate.IsDownloaded = false;
                        await WriteVersionFile();
                        ServerVersionDetails = serverCopy;
                        OnPropertyChanged("ServerVersionDetails");
                        return;
                    }
                    string? serializedJson = await System.IO.File.ReadAllTextAsync("BuildDetails.txt");
                    LocalVersionDetails = JsonConvert.DeserializeObject<UpdaterVM.VersionDetails>(serializedJson);
                    if (LocalVersionDetails == null)
                        return;
                    DateTime? nextCheckOn = LocalVersionDetails.ActiveUpdate.next_check_on;
                    DateTime now = DateTime.Now;
                    // Continues only when next_check_on is set and already reached. A record
                    // written today carries the start of tomorrow, so a same-day run skips this
                    // fetch; InitVM still fetches when ServerVersionDetails is null afterwards.
                    if ((nextCheckOn.HasValue ? (nextCheckOn.GetValueOrDefault() <= now ? 1 : 0) : 0) == 0)
                        return;
                    await CheckForVersionUpdates();
                }
                catch (Exception ex)
                {
                    StatusMessage = ex.Message;
                }
                isLoading = false;
            }

            /// <summary>
            /// A non-OK response clears ServerVersionDetails; an exception leaves it unchanged and
            /// puts the message in the status text.
            /// </summary>
            public async Task CheckForVersionUpdates()
            {
                try
                {
                    RestClient client = new RestClient(BaseUrl);
                    RestRequest request = new RestRequest("updates.json");
                    request.Method = Method.Get;
                    request.AddHeader("Accept", "application/json");
                    RestResponse response = await client.ExecuteAsync(request);
                    if (response.StatusCode == HttpStatusCode.OK && response != null && response.Content != null)
                    {
                        ServerVersionDetails = JsonConvert.DeserializeObject<VersionDetails>(response.Content);
                        if (ServerVersionDetails == null)
                            return;
                        // Overwrites any updated_on value from the manifest with the local fetch
                        // time.
                        ServerVersionDetails.ActiveUpdate.updated_on = DateTime.Now;
                        OnPropertyChanged("ServerVersionDetails");
                    }
                    else
                        ServerVersionDetails = null;
                }
                catch (Exception ex)
                {
                    StatusMessage = ex.Message;
                }
            }

            /// <summary>
            /// Always serializes ServerVersionDetails, not the local record. Each write moves
            /// next_check_on to the start of the next day, whatever time it runs.
            /// </summary>
            public async Task<bool> WriteVersionFile()
            {
                try
                {
                    if (ServerVersionDetails == null)
                        return false;
                    ServerVersionDetails.ActiveUpdate.next_check_on = DateTime.Today.AddDays(1.0);
                    string content = JsonConvert.SerializeObject(ServerVersionDetails, Formatting.Indented);
                    await System.IO.File.WriteAllTextAsync("BuildDetails.txt", content);
                    return true;
                }
                catch (Exception ex)
                {
                    StatusMessage = ex.Message;
                    return false;
                }
            }

            /// <summary>
            /// Streams the package to destinationPath, records it as downloaded, then extracts it;
            /// returns the extraction result.
            /// </summary>
            public async Task<bool> DownloadFileAsync(string url, string destinationPath)
            {
                ButtonActive = false;
                bool IsSuccess = false;
                try
                {
                    using (HttpClient httpClient = new HttpClient())
                    {
                        // ResponseHeadersRead returns once the headers arrive, so the body is
                        // copied to disk in chunks instead of being buffered whole.
                        // EnsureSuccessStatusCode throws on a non-2xx status, and the catch below
                        // reports it.
                        using (HttpResponseMessage response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                        {
                            response.EnsureSuccessStatusCode();
                            StatusMessage = "Downloading file...";
                            using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                            {
                                // FileMode.Create replaces any earlier zip of the same name; the
                                // stream uses asynchronous I/O with an 8192-byte buffer.
                                using (FileStream fileStream = new FileStream(destinationPath, FileMode.Create, System.IO.FileAccess.Write, FileShare.None, 8192, true))
                                {
                                    await contentStream.CopyToAsync(fileStream);
                                    await fileStream.FlushAsync();
                                }
                            }
                            StatusMessage = "Downloaded!";
                            ButtonContent = "INSTALL NOW";
                            // These flags are saved before extraction, so a restart after a failed
                            // extraction lands in InitVM's install branch while the zip remains.
                            ServerVersionDetails.ActiveUpdate.IsUpdated = false;
                            ServerVersionDetails.ActiveUpdate.IsDownloaded = true;
                            IsSuccess = await WriteVersionFile();
                            if (!IsSuccess)
                                return IsSuccess;
                            await Task.Delay(100);
                            IsSuccess = await UnzipDownloaded();
                        }
                    }
                }
                catch (Exception ex)
                {
                    StatusMessage = ex.Message;
                }
                ButtonActive = true;
                return IsSuccess;
            }

            public async Task<bool> UnzipDownloaded()
            {
                bool IsSuccess = false;
                ButtonActive = false;
                try
                {
                    StatusMessage = "Extracting PelbeVan...";
                    string zipPath = "PelbeVanLatest.zip";
                    string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    // The relative zip path resolves against the process's current directory,
                    // while extraction targets the application's base directory. A missing zip
                    // skips extraction but still counts as success.
                    if (System.IO.File.Exists(zipPath))
                    {
                        // Overwrites existing files with the same names. Deleting the zip
                        // afterwards keeps the next start out of the install branch.
                        ZipFile.ExtractToDirectory(zipPath, baseDirectory, true);
                        StatusMessage = "Unzipped...";
                        System.IO.File.Delete(zipPath);
                    }
                    StatusMessage = "Update completed!";
                    IsSuccess = true;
                }
                catch (Exception ex)
                {
                    StatusMessage = ex.Message;
                    IsSuccess = false;
                }
                ButtonActive = true;
                if (IsSuccess)
                    ButtonContent = "FINISHED";
                if (IsSuccess && ServerVersionDetails != null)
                    ServerVersionDetails.ActiveUpdate.IsUpdated = true;
                // Also written on failure; IsUpdated then stays false, so with the zip still
                // present the next start offers "INSTALL NOW" again.
                await WriteVersionFile();
                return IsSuccess;
            }

            /// <summary>
            /// Shape shared by the server manifest and the BuildDetails.txt record.
            /// </summary>
            public class VersionDetails
            {
                public MainWindow.UpdaterVM.VersionDetails.VersionMd ActiveUpdate { get; set; }

                /// <summary>
                /// Ignored by Newtonsoft in both directions, so it is never read from the manifest
                /// or written to the record.
                /// </summary>
                [JsonIgnore]
                public List<MainWindow.UpdaterVM.VersionDetails.VersionMd>? History { get; set; }

                /// <summary>
                /// The lowercase property names match the JSON keys directly. IsDownloaded and
                /// IsUpdated are local state that only becomes meaningful once stored in
                /// BuildDetails.txt.
                /// </summary>
                public class VersionMd
                {
                    public string version { get; set; }

                    public int build { get; set; }

                    public string? released_on { get; set; }

                    public string? download_url { get; set; }

                    public string? changelog { get; set; }

                    public DateTime? updated_on { get; set; }

                    public DateTime? next_check_on { get; set; }

                    public bool IsDownloaded { get; set; }

                    public bool IsUpdated { get; set; }
                }
            }
        }
    }
}
