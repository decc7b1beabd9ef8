using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Tools;

/// <summary>
/// Backs the in-app tool catalogue. It is fed by <see cref="ToolCatalogService"/>, so whatever
/// appears here comes from the published catalogue, not hard-coded into the app.
/// </summary>
public class MarketPlaceToolsVM : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;

	protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}


	/// <summary>Everything the catalogue returned, kept so search can run without another round trip.</summary>
	List<ToolItem> _all = new();

	public ObservableCollection<ToolItem> Tools { get; } = new();

	string _searchKey = "";

	/// <summary>The download/parse of the catalogue is in flight.</summary>
	bool _isLoading;

	/// <summary>Set when the catalogue couldn't be reached or read, so the view can say so instead of looking empty.</summary>
	string _errorMessage = "";


	/// <summary>Folder the app runs from; the catalogue service works relative to it.</summary>
	static string PelbevanHome => AppContext.BaseDirectory;

	public MarketPlaceToolsVM()
	{
		// Not awaited; IsLoading keeps a refresh from starting a second load while this one runs.
		_ = LoadAsync();
	}

	/// <summary>Filters <see cref="Tools"/> as the user types. No round trip, no busy state.</summary>
	public string SearchKey
	{
		get => _searchKey;
		set
		{
			// Null becomes empty so ApplySearch can trim it without a null check.
			value ??= "";
			if (_searchKey == value) return;
			_searchKey = value;
			OnPropertyChanged(nameof(SearchKey));
			ApplySearch();
		}
	}

	public bool IsLoading
	{
		get => _isLoading;
		private set
		{
			if (_isLoading == value) return;
			_isLoading = value;
			OnPropertyChanged(nameof(IsLoading));
			// IsEmpty depends on IsLoading, so the list states must be raised again.
			RaiseListState();
		}
	}

	public string ErrorMessage
	{
		get => _errorMessage;
		private set
		{
			if (_errorMessage == value) return;
			_errorMessage = value;
			OnPropertyChanged(nameof(ErrorMessage));
			RaiseListState();
		}
	}

	// These drive the empty/error/no-match states.
	public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
	/// <summary>
	/// False while loading or on error, so the empty message never shows under a spinner or an
	/// error.
	/// </summary>
	public bool IsEmpty => !IsLoading && !HasError && Tools.Count == 0;
	public bool HasSearch => !string.IsNullOrWhiteSpace(SearchKey);

	/// <summary>"3 tools · 1 installed".</summary>
	public string ResultSummary
	{
		get
		{
			// Counted over the whole catalogue, not the filtered list: a search showing 2 of 5
			// tools, 3 of them installed, reads "2 tools · 3 installed".
			int installed = _all.Count(t => t.Installed);
			string count = $"{Tools.Count} tool{(Tools.Count == 1 ? "" : "s")}";
			return installed > 0 ? $"{count} · {installed} installed" : count;
		}
	}

	void RaiseListState()
	{
		OnPropertyChanged(nameof(HasError));
		OnPropertyChanged(nameof(IsEmpty));
		OnPropertyChanged(nameof(HasSearch));
		OnPropertyChanged(nameof(ResultSummary));
	}

	public ICommand RefreshBtn =>
		new RelayCommand(new Action<object>(o => LoadAsync()));

	public ICommand ClearSearchBtn =>
		new RelayCommand(new Action<object>(o => SearchKey = ""));

	public ICommand InstallBtn =>
		new RelayCommand<ToolItem>(Install);


	/// <summary>
	/// Re-reads the published catalogue so the list stays current without an app update.
	/// </summary>
	public async System.Threading.Tasks.Task LoadAsync()
	{
		// A press while a load is in flight is ignored.
		if (IsLoading) return;

		ErrorMessage = "";
		IsLoading = true;
		try
		{
			var tools = await ToolCatalogService.GetToolsAsync(PelbevanHome, refresh: true);
			if (tools == null)
			{
				// Cleared so tools from an earlier load don't stay listed under the error.
				_all = new List<ToolItem>();
				// null means "couldn't reach/read it" — not the same as a reachable but empty
				// catalogue, so say which one it is.
				ErrorMessage = "Couldn't reach the tool catalogue. Check your internet connection and try again.";
			}
			else
			{
				_all = tools.Select(t => new ToolItem(t)).ToList();
			}

			// Runs on failure too, so the visible list empties along with _all.
			ApplySearch();
		}
		finally
		{
			// In finally so the busy state resets even if the catalogue call throws.
			IsLoading = false;
		}
	}

	/// <summary>Rebuilds the visible list against the current search.</summary>
	void ApplySearch()
	{
		var key = SearchKey.Trim();
		// With no key the visible list is _all itself; Tools is a separate collection, so clearing
		// it leaves _all intact.
		var visible = string.IsNullOrEmpty(key)
			? _all
			: _all.Where(t => t.Name.Contains(key, StringComparison.OrdinalIgnoreCase)
							|| t.Description.Contains(key, StringComparison.OrdinalIgnoreCase)).ToList();

		Tools.Clear();
		foreach (var item in visible)
			Tools.Add(item);

		RaiseListState();
	}

	async void Install(ToolItem item) => await InstallAsync(item);


	/// <summary>
	/// Asks for confirmation, then has the catalogue service download and install the tool,
	/// reporting progress on the item and showing the outcome.
	/// </summary>
	async System.Threading.Tasks.Task InstallAsync(ToolItem? item)
	{
		// IsBusy blocks a second install of the same item while one is running.
		if (item == null || item.IsBusy) return;

		var confirm = item.Installed
			? $"Reinstall {item.Name}?\n\nThe files in\n{item.TargetPath}\nwill be replaced. Close {item.Name} first if it is running."
			: $"Install {item.Name}{(string.IsNullOrEmpty(item.Version) ? "" : " " + item.Version)} ({item.SizeText})?\n\nIt will be unzipped to\n{item.TargetPath}";

		var answer = await MessageBox2.GetService().ShowMD(msg: confirm,
			Head: item.Installed ? "Reinstall tool" : "Install tool",
			messageBoxButton: MessageBoxButton.YesNo,
			icon: MessageBoxImage.Question);
		if (answer != MessageBoxResult.Yes) return;

		item.IsBusy = true;
		item.Progress = 0;
		try
		{
			// The service reports a 0–1 fraction, shown as a whole percent: 0.473 becomes 47.
			// Progress<T> delivers reports on the context captured when it is created.
			var progress = new Progress<double>(p => item.Progress = Math.Round(p * 100));

			var outcome = await ToolCatalogService.InstallAsync(item.Tool, PelbevanHome, progress);
			if (outcome.Ok)
			{
				// Set only on success; a failed reinstall leaves the item marked installed.
				item.Installed = true;
				MessageBox2.GetService().ShowS(item.Name + " installed", item.Name, 3);
			}
			else
			{
				await MessageBox2.GetService().ShowMD(msg: outcome.Message,
					Head: "Couldn't install " + item.Name,
					messageBoxButton: MessageBoxButton.OK,
					icon: MessageBoxImage.Error);
			}
		}
		catch (Exception ex)
		{
			await MessageBox2.GetService().ShowMD(msg: ex.Message,
				Head: "Couldn't install " + item.Name,
				messageBoxButton: MessageBoxButton.OK,
				icon: MessageBoxImage.Error);
		}
		finally
		{
			item.IsBusy = false;
			// The installed count in ResultSummary may have changed.
			RaiseListState();
		}
	}

	/// <summary>
	/// One catalogue entry, shaped for the list. Wraps the core's <see cref="PelbevanTool"/> so
	/// the view has display text and busy/progress state it can bind to directly.
	/// </summary>
	public class ToolItem : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler? PropertyChanged;

		protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}


		public ToolItem(PelbevanTool tool)
		{
			Tool = tool;
			// A snapshot of the entry's flag; after this only the setter changes it.
			_installed = tool.Installed;
		}

		/// <summary>The underlying catalogue entry.</summary>
		public PelbevanTool Tool { get; }

		public string Name => Tool.Name;
		public string Version => Tool.Version ?? "";
		public bool HasVersion => !string.IsNullOrWhiteSpace(Version);

		/// <summary>Normalised with a single leading "v".</summary>
		public string VersionText => HasVersion ? "v" + Version.TrimStart('v', 'V') : "";

		public string Description => Tool.Description ?? "";

		/// <summary>Absolute folder the tool unzips into — shown so users know what they are installing over.</summary>
		public string TargetPath => Tool.ResolvedTargetPath;


		/// <summary>First letter for the generic tile shown when a tool has no icon.</summary>
		public string Initial
		{
			get
			{
				var name = Name?.Trim();
				// Leading spaces are skipped: " pos" gives "P".
				return string.IsNullOrEmpty(name) ? "?" : name[0].ToString().ToUpperInvariant();
			}
		}

		/// <summary>Human readable zip size, empty when the catalogue didn't say.</summary>
		public string SizeText
		{
			get
			{
				double bytes = Tool.FileSize;
				// Zero or negative means the catalogue gave no size.
				if (bytes <= 0) return "";

				string[] units = { "B", "KB", "MB", "GB" };
				int i = 0;
				// Stops at GB: 1536 bytes reads "1.5 KB", and 2 TB reads "2048 GB".
				while (bytes >= 1024 && i < units.Length - 1) { bytes /= 1024; i++; }
				return $"{bytes:0.#} {units[i]}";
			}
		}


		#region Installed

		bool _installed;

		/// <summary>True once the tool's files are installed.</summary>
		public bool Installed
		{
			get => _installed;
			set
			{
				if (_installed == value) return;
				_installed = value;
				OnPropertyChanged(nameof(Installed));
				OnPropertyChanged(nameof(ActionText));
			}
		}
		#endregion


		#region Busy / progress

		bool _isBusy;
		double _progress;

		/// <summary>True while downloading or unzipping.</summary>
		public bool IsBusy
		{
			get => _isBusy;
			set
			{
				if (_isBusy == value) return;
				_isBusy = value;
				OnPropertyChanged(nameof(IsBusy));
				OnPropertyChanged(nameof(IsIdle));
				OnPropertyChanged(nameof(ActionText));
			}
		}

		/// <summary>Inverse of <see cref="IsBusy"/>, for binding without a value converter.</summary>
		public bool IsIdle => !IsBusy;


		/// <summary>0–100 as the install proceeds.</summary>
		public double Progress
		{
			get => _progress;
			set
			{
				// Rounded reports often repeat, and this check skips notifying for them.
				if (_progress == value) return;
				_progress = value;
				OnPropertyChanged(nameof(Progress));
				OnPropertyChanged(nameof(ActionText));
			}
		}


		/// <summary>
		/// What the action button reads. Idle it's "Install" / "Reinstall"; busy it shows the
		/// download percentage, and from 95 on "Unzipping…".
		/// </summary>
		public string ActionText
		{
			get
			{
				if (!IsBusy) return Installed ? "Reinstall" : "Install";
				// From 95 on the button reads "Unzipping…"; at 94 it still reads "Downloading
				// 94%".
				return Progress >= 95 ? "Unzipping…" : $"Downloading {Progress:0}%";
			}
		}
		#endregion
	}
}
