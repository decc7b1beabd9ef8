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
        private const string BaseUrl = "http://update.updater-host.example/";
        private DispatcherTimer closeTimer;
        private int remainingTime = 30;
        private MainWindow.UpdaterVM VM = new MainWindow.UpdaterVM();

        public MainWindow()
        {
            InitializeComponent();
            PositionWindow();
            InitializeTimer();
            DataContext = VM;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (await VM.InitVM())
                VM.GridVisibility = Visibility.Visible;
            else
                Close();
        }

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
            --remainingTime;
            if (remainingTime <= 0)
            {
                closeTimer.Stop();
                Close();
            }
            else
                VM.StatusMessage = $"Closing in {remainingTime}s...";
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow mainWindow = this;
            mainWindow.closeTimer.Stop();
            mainWindow.VM.StatusMessage = "Starting update...";
            bool succeeded = false;
            if ((mainWindow.VM.ButtonContent ?? "") == "INSTALL NOW")
                succeeded = await mainWindow.VM.UnzipDownloaded();
            if ((mainWindow.VM.ButtonContent ?? "") == "FINISHED")
            {
                mainWindow.remainingTime = 5;
                mainWindow.closeTimer.Start();
            }
            else
                succeeded = await mainWindow.VM.DownloadFileAsync(mainWindow.VM.ServerVersionDetails?.ActiveUpdate.download_url, "PelbeVanLatest.zip");
            if (!succeeded)
                return;
            mainWindow.remainingTime = 5;
            mainWindow.closeTimer.Start();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void PositionWindow()
        {
            Rect workArea = SystemParameters.WorkArea;
            this.Left = workArea.Right - this.Width - 30.0;
            this.Top = workArea.Top + 30.0;
        }

        private void Grid_MouseEnter(object sender, MouseEventArgs e) => closeTimer.Stop();

        private void Grid_MouseLeave(object sender, MouseEventArgs e) => closeTimer.Start();

        private class UpdaterVM : INotifyPropertyChanged
        {
            private bool isLoading;
            private string _statusMessage = string.Empty;
            private string _buttonContent = "UPDATE NOW";
            private bool _buttonActive = true;
            private Visibility _gridVisibility = Visibility.Hidden;

            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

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

            public MainWindow.UpdaterVM.VersionDetails? LocalVersionDetails { get; set; }

            public MainWindow.UpdaterVM.VersionDetails? ServerVersionDetails { get; set; }

            public int BuildNo { get; set; }

            public async Task<bool> InitVM()
            {
                UpdaterVM initVm = this;
                if (initVm.LocalVersionDetails == null)
                    await initVm.CheckForLocalBuildNumber();
                if (initVm.LocalVersionDetails == null && initVm.ServerVersionDetails == null)
                    return false;
                if (initVm.LocalVersionDetails != null && !initVm.LocalVersionDetails.ActiveUpdate.IsUpdated && initVm.LocalVersionDetails.ActiveUpdate.IsDownloaded && System.IO.File.Exists("PelbeVanLatest.zip"))
                {
                    initVm.ButtonContent = "INSTALL NOW";
                    initVm.ServerVersionDetails = initVm.LocalVersionDetails;
                    initVm.OnPropertyChanged("ServerVersionDetails");
                    return true;
                }
                if (initVm.LocalVersionDetails != null && !initVm.LocalVersionDetails.ActiveUpdate.IsUpdated && initVm.LocalVersionDetails.ActiveUpdate.IsDownloaded && !System.IO.File.Exists("PelbeVanLatest.zip"))
                {
                    initVm.ButtonContent = "UPDATE NOW";
                    await initVm.CheckForVersionUpdates();
                    return true;
                }
                if (initVm.ServerVersionDetails == null)
                    await initVm.CheckForVersionUpdates();
                if (initVm.ServerVersionDetails == null)
                    return false;
                if (initVm.LocalVersionDetails != null && initVm.ServerVersionDetails != null)
                {
                    int serverBuild = initVm.ServerVersionDetails.ActiveUpdate.build;
                    int localBuild = initVm.LocalVersionDetails.ActiveUpdate.build;
                    if (serverBuild > localBuild)
                    {
                        initVm.ButtonContent = "UPDATE NOW";
                        return true;
                    }
                }
                return false;
            }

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
                        VersionDetails? serverCopy = JsonConvert.DeserializeObject<VersionDetails>(JsonConvert.SerializeObject(ServerVersionDetails));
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

            public async Task<bool> DownloadFileAsync(string url, string destinationPath)
            {
                UpdaterVM updaterVm = this;
                updaterVm.ButtonActive = false;
                bool IsSuccess = false;
                try
                {
                    using (HttpClient httpClient = new HttpClient())
                    {
                        using (HttpResponseMessage response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                        {
                            response.EnsureSuccessStatusCode();
                            updaterVm.StatusMessage = "Downloading file...";
                            using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                            {
                                using (FileStream fileStream = new FileStream(destinationPath, FileMode.Create, System.IO.FileAccess.Write, FileShare.None, 8192, true))
                                {
                                    await contentStream.CopyToAsync(fileStream);
                                    await fileStream.FlushAsync();
                                }
                            }
                            updaterVm.StatusMessage = "Downloaded!";
                            updaterVm.ButtonContent = "INSTALL NOW";
                            updaterVm.ServerVersionDetails.ActiveUpdate.IsUpdated = false;
                            updaterVm.ServerVersionDetails.ActiveUpdate.IsDownloaded = true;
                            IsSuccess = await updaterVm.WriteVersionFile();
                            if (!IsSuccess)
                                return IsSuccess;
                            await Task.Delay(100);
                            IsSuccess = await updaterVm.UnzipDownloaded();
                        }
                    }
                }
                catch (Exception ex)
                {
                    updaterVm.StatusMessage = ex.Message;
                }
                updaterVm.ButtonActive = true;
                return IsSuccess;
            }

            public async Task<bool> UnzipDownloaded()
            {
                UpdaterVM updaterVm = this;
                bool IsSuccess = false;
                updaterVm.ButtonActive = false;
                try
                {
                    updaterVm.StatusMessage = "Extracting PelbeVan...";
                    string zipPath = "PelbeVanLatest.zip";
                    string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    if (System.IO.File.Exists(zipPath))
                    {
                        ZipFile.ExtractToDirectory(zipPath, baseDirectory, true);
                        updaterVm.StatusMessage = "Unzipped...";
                        System.IO.File.Delete(zipPath);
                    }
                    updaterVm.StatusMessage = "Update completed!";
                    IsSuccess = true;
                }
                catch (Exception ex)
                {
                    updaterVm.StatusMessage = ex.Message;
                    IsSuccess = false;
                }
                updaterVm.ButtonActive = true;
                if (IsSuccess)
                    updaterVm.ButtonContent = "FINISHED";
                if (IsSuccess && updaterVm.ServerVersionDetails != null)
                    updaterVm.ServerVersionDetails.ActiveUpdate.IsUpdated = true;
                await updaterVm.WriteVersionFile();
                return IsSuccess;
            }

            public class VersionDetails
            {
                public MainWindow.UpdaterVM.VersionDetails.VersionMd ActiveUpdate { get; set; }

                [JsonIgnore]
                public List<MainWindow.UpdaterVM.VersionDetails.VersionMd>? History { get; set; }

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
