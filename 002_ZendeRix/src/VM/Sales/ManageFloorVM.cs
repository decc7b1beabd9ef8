/*
 * Edits the floor plan held in PelbevanPref._FloorList. Commands select a floor, add or delete
 * floors, change table, majlis and hut counts, and add or remove named seat rows, all in memory.
 * Copying the main outlet's plan also only replaces the in-memory list. SaveFloor is the only step
 * that writes, storing the whole list as JSON under OutletFloors.Mode. The constructor starts
 * loading the floors and, when GalnoRio is enabled, the QR label list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.VM.Common;
using ZendeRix.cs;

namespace ZendeRix.VM.Sales;

public partial class ManageFloorVM : ObservableObject
{
	/// <summary>
	/// Static pass-through, so FloorList and the direct PelbevanPref._FloorList references below
	/// read the same shared object.
	/// </summary>
	public static ZendeRix.Models.FloorList FloorList => PelbevanPref._FloorList;

	/// <summary>GalnoRio QR labels a floor can be linked to; the first entry is blank.</summary>
	public ObservableCollection<string> GalnorioQrLabels { get; } = new() { "" };

	[JsonIgnore]
	public IAsyncCommand LoadGalnorioQrCommand =>
		new RelayCommandAsync(async _ => await LoadGalnorioQrLabels());

	/// <summary>
	/// Keeps only non-blank Display values, deduplicated and sorted case-insensitively. For example
	/// "Table 2", "table 2", " " and "Room 1" give "", "Room 1", "Table 2" and the status "2 QR
	/// code(s).".
	/// </summary>
	public async Task LoadGalnorioQrLabels()
	{
		// Comparing with true makes a null settings, ecom or galnorio object count as disabled.
		if (SettingsModel._PelbevanSet?.ecom?.galnorio?.Enable != true)
		{
			GalnorioQrStatus = "GalnoRio integration is disabled in settings.";
			return;
		}

		GalnorioQrStatus = "Loading…";
		var res = await GalnorioHelper.GetQrCodesAsync();
		// On failure the previous labels stay in place; only the status text changes.
		if (!res.Ok || res.Data == null)
		{
			GalnorioQrStatus = $"Couldn't load QR list: {res.Error}";
			return;
		}

		var names = res.Data.Items
			.Select(q => q.Display)
			.Where(s => !string.IsNullOrWhiteSpace(s))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
			.ToList();

		// Clear also removes the leading blank entry, so it is added back first.
		GalnorioQrLabels.Clear();
		GalnorioQrLabels.Add(""); // allow leaving a floor un-linked
		foreach (var n in names) GalnorioQrLabels.Add(n);
		GalnorioQrStatus = names.Count == 0 ? "No table/room QR codes found." : $"{names.Count} QR code(s).";
	}

	/// <summary>
	/// Read once when the view model is built.
	/// </summary>
	[ObservableProperty] private bool _galnorioEnabled = SettingsModel._PelbevanSet?.ecom?.galnorio?.Enable ?? false;
	[ObservableProperty] private string _galnorioQrStatus = "";

	public Action? closeFn { get; set; }

	[JsonIgnore]
	public ICommand AddFloorCommand => new RelayCommand(AddNewFloor);

	[JsonIgnore]
	public IAsyncCommand SaveFloorCommand => new RelayCommandAsync(async _ => await SaveFloor());

	[JsonIgnore]
	public ICommand DeleteFloorCommand => new RelayCommand(DeleteFloor);

	[JsonIgnore]
	public ICommand RestFloorSelected => new RelayCommand<SingleFloor>(OnRestFloorSelected);

	/// <summary>
	/// All with a predicate that always returns true simply visits every floor to clear its flag,
	/// so exactly one floor ends up selected.
	/// </summary>
	private void OnRestFloorSelected(SingleFloor _floorSelected)
	{
		PelbevanPref._FloorList.Data.All(x =>
		{
			x.isSelected = false;
			return true;
		});
		PelbevanPref._FloorList.floorSelectionChange = true;
		_floorSelected.isSelected = true;
		PelbevanPref._FloorList.SelectedFloor = _floorSelected;
	}

	public ICommand TableAddCommand => new RelayCommand(TableAdd => {
		if (FloorList.SelectedFloor != null)
		{
			FloorList.SelectedFloor.TableNo += 1;
		}
	});

	/// <summary>
	/// The minus commands stop at zero; the add commands have no upper limit.
	/// </summary>
	public ICommand TableMinusCommand => new RelayCommand(TableMinus => {
		if (FloorList.SelectedFloor != null && FloorList.SelectedFloor.TableNo > 0)
		{
			FloorList.SelectedFloor.TableNo -= 1;
		}
	});

	public ICommand MajlisAddCommand => new RelayCommand(MajlisAdd =>
	{
		if (FloorList.SelectedFloor != null)
		{
			FloorList.SelectedFloor.MajlisNo += 1;
		}
	});

	public ICommand MajlisMinusCommand => new RelayCommand(MajlisMinus =>
	{
		if (FloorList.SelectedFloor != null && FloorList.SelectedFloor.MajlisNo > 0)
		{
			FloorList.SelectedFloor.MajlisNo -= 1;
		}
	});

	public ICommand HutAddCommand => new RelayCommand(HutAdd =>
	{
		if (FloorList.SelectedFloor != null)
		{
			FloorList.SelectedFloor.HutNo += 1;
		}
	});

	public ICommand HutMinusCommand => new RelayCommand(HutMinus =>
	{
		if (FloorList.SelectedFloor != null && FloorList.SelectedFloor.HutNo > 0)
		{
			FloorList.SelectedFloor.HutNo -= 1;
		}
	});

	public ICommand AddRowCommand => new RelayCommand(AddRow);
	public ICommand DeleteRowCommand => new RelayCommand<SeatRows>(DeleteRow);

	public ManageFloorVM()
	{
		LoadFloor();
		if (GalnorioEnabled) _ = LoadGalnorioQrLabels();
	}

	/// <summary>
	/// Reloads from the store only when the list is missing or empty. It then selects the floor
	/// flagged isSelected, else the first floor, else null.
	/// </summary>
	public async Task LoadFloor()
	{
		if (PelbevanPref._FloorList == null || PelbevanPref._FloorList.Data.Count == 0)
		{
			await PelbeVanHelper1.LoadRestaurantFloors(true);
		}

		FloorList.SelectedFloor = FloorList.Data.FirstOrDefault(x => x.isSelected)
					 ?? FloorList.Data.FirstOrDefault();
	}

	private void AddNewFloor(object obj)
	{
		// At most 12 floors; further adds are ignored without a message.
		if (PelbevanPref._FloorList.Data.Count >= 12) return;

		foreach (var floor in PelbevanPref._FloorList.Data) floor.isSelected = false;

		var newFloor = new SingleFloor
		{
			Id = PelbevanPref._FloorList.NextId,
			FloorName = PelbevanPref._FloorList.NextId.ToString(),
			isSelected = true
		};
		PelbevanPref._FloorList.AddData(newFloor);
		FloorList.SelectedFloor = newFloor;
	}

	private async Task SaveFloor()
	{
		// Serializes only Data, the floors themselves, before the write.
		string fl = PelbeVanDb.MEs(JsonConvert.SerializeObject(PelbevanPref._FloorList.Data));
		await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode(OutletFloors.Mode, fl), "Floor Updated!", "");
		// The window closes after the write call returns.
		closeFn?.Invoke();
	}

	/// <summary>"Copy from main outlet" is only useful on an own-plan branch.</summary>
	public bool CanCopyMainFloors => OutletFloors.IsOwnPlan;

	[JsonIgnore]
	public IAsyncCommand CopyMainFloorsCommand => new RelayCommandAsync(async _ => await CopyMainFloors());

	/// <summary>
	/// Pulls the head office's floor plan into this (independent-plan) outlet so it can be
	/// tweaked rather than re-typed. Replaces what's on screen — nothing is written until the
	/// user presses Save.
	/// </summary>
	private async Task CopyMainFloors()
	{
		// Repeats the CanCopyMainFloors check, so running the command on a non-own-plan outlet
		// does nothing.
		if (!OutletFloors.IsOwnPlan) return;

		string raw = await PelbeVanDb.MySQLStringAsync(OutletFloors.SelectSql("ManageFloors"), "", false);
		// An empty result, invalid JSON or a null deserialization all become an empty list and hit
		// the message below.
		var floors = ZendeRixHelper.IsValidJson(raw)
			? JsonConvert.DeserializeObject<List<SingleFloor>>(raw) ?? new List<SingleFloor>()
			: new List<SingleFloor>();

		if (floors.Count == 0)
		{
			MessageBox2.GetService().ShowN("The main outlet has no floors saved yet.", "", 2);
			return;
		}

		// Asks only when floors are already shown; any answer but Yes cancels before anything is
		// cleared.
		if (PelbevanPref._FloorList.Data.Count > 0 &&
			await MessageBox2.GetService().ShowQuestion(
				"Replace the floors shown here with the main outlet's floors? Nothing is saved until you press Save.",
				"Copy floors") != Constants.MessageBoxResult.Yes)
			return;

		PelbevanPref._FloorList.Data.Clear();
		PelbevanPref._FloorList.IsAutoGenerated = false;
		foreach (var floor in floors)
		{
			floor.ApplyTableNames();
			// Every copied floor is unselected, so the lookup below falls back to the first copied
			// floor.
			floor.isSelected = false;
			PelbevanPref._FloorList.AddData(floor);
		}
		FloorList.SelectedFloor = FloorList.Data.FirstOrDefault(x => x.isSelected)
					 ?? FloorList.Data.FirstOrDefault();
	}

	private void DeleteFloor(object obj)
	{
		// After removal the selection moves to the first remaining floor, or null when none are
		// left.
		if (FloorList.SelectedFloor != null)
		{
			PelbevanPref._FloorList.RemoveData(FloorList.SelectedFloor);
			FloorList.SelectedFloor = PelbevanPref._FloorList.Data.FirstOrDefault();
		}
	}

	private void AddRow(object obj)
	{
		if (FloorList.SelectedFloor == null) return;
		// The row name comes from the floor's tempRows draft, trimmed; a blank name adds nothing.
		var rowName = FloorList.SelectedFloor.tempRows.nm?.Trim() ?? "";
		if (string.IsNullOrEmpty(rowName)) return;

		// The duplicate check ignores case, so " A1 " is rejected when "a1" exists.
		if (FloorList.SelectedFloor.rows.Any(r => string.Equals(r.nm, rowName, StringComparison.OrdinalIgnoreCase)))
		{
			MessageBox2.GetService().ShowN($"Row '{rowName}' already exists", "", 2);
			return;
		}

		FloorList.SelectedFloor.Addrows(new SeatRows
		{
			nm = rowName,
			no = FloorList.SelectedFloor.tempRows.no
		});
	}

	private void DeleteRow(SeatRows row)
	{
		// Does nothing when no floor is selected.
		FloorList.SelectedFloor?.Removerows(row);
	}
}
