using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Helper;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using static ZendeRix.Models.SettingsModel;

namespace ZendeRix.Models;

public partial class ItemsModel
{
	public class DepartmentModelSingle : INotifyPropertyChanged, IDisposable
	{
		public string id { get; set; } = string.Empty;
		public string oldCategoryName { get; set; } = string.Empty;
		private string _category = string.Empty;
		private double _discount = 0;
		private string _printer = string.Empty;
		private string _printerId = string.Empty;
		private string _aliasCat = string.Empty;
		private CategoryMoreDetails _catMoredetails;
		/// <summary>
		/// Taken from the shop settings when the object is created; Dispose recomputes it the same
		/// way.
		/// </summary>
		private bool _OnlineIdGrid = (_PelbevanSet.ecom.woocom.Woo || _PelbevanSet.ecom.ecwid.Ecwid);
		private bool _isEdit;
		private bool isSaving;

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		public string Category
		{
			get => _category;
			set
			{
				if (_category == value)
					return;

				_category = value;
				OnPropertyChanged();
			}
		}
		public double Discount
		{
			get => _discount;
			set
			{
				if (_discount == value)
					return;

				_discount = value;
				OnPropertyChanged();
			}
		}
		public string Printer
		{
			get => _printer;
			set
			{
				if (_printer == value)
					return;

				_printer = value;
				OnPropertyChanged();
			}
		}
		public string PrinterId
		{
			get => _printerId;
			set
			{
				if (_printerId == value)
					return;

				_printerId = value;
				OnPropertyChanged();
				OnPropertyChanged(nameof(PrinterIdNames));
			}
		}

		[JsonIgnore]
		public string PrinterIdNames => ResolvePrinterConfigNames(PrinterId);

		public void RefreshPrinterIdNames()
		{
			OnPropertyChanged(nameof(PrinterIdNames));
		}

		public string AliasCat
		{
			get => _aliasCat;
			set
			{
				if (_aliasCat == value)
					return;

				_aliasCat = value;
				OnPropertyChanged();
			}
		}

		public bool OnlineIdGrid
		{
			get => _OnlineIdGrid;
			set
			{
				if (_OnlineIdGrid == value)
					return;

				_OnlineIdGrid = value;
				OnPropertyChanged();
			}
		}

		public CategoryMoreDetails CatMoredetails
		{
			get => _catMoredetails ??= new CategoryMoreDetails();
			set
			{
				if (_catMoredetails == value)
					return;

				_catMoredetails = value;
				OnPropertyChanged();
			}
		}

		public bool isEdit
		{
			get => _isEdit;
			set
			{
				if(_isEdit == value)
					return;

				_isEdit = value;
				OnPropertyChanged();
			}

		}

		/// <summary>
		/// Json.NET calls this by naming convention, so details that serialize to "{}" are left out
		/// of the JSON.
		/// </summary>
		public bool ShouldSerializeCatMoredetails()
		{
			return JsonConvert.SerializeObject(CatMoredetails, ZendeRixHelper.JsonSettings) != "{}";
		}

		
		/// <summary>
		/// isSaving blocks a second save while one is running. Returns false when busy or when
		/// Category is empty.
		/// </summary>
		public async Task<bool> SaveCategory(bool reloadList = true)
		{
			if (isSaving)
				return false;

			isSaving = true;

			if (string.IsNullOrEmpty(Category))
			{
				MessageBox2.GetService().Alert("Department was null. Please enter department", "", Constants.MessageType.Notification);
				isSaving = false;
				return false;
			}

			var moredetails = JsonConvert.SerializeObject(CatMoredetails, ZendeRixHelper.JsonSettings);

			var _deleteSql = string.Empty;
			var _updateChildCatSql = string.Empty;

			var isNewDepartment = string.IsNullOrEmpty(id);

			// An existing department is rewritten as delete plus insert with the same id, in one
			// batch.
			if (!isNewDepartment)
				_deleteSql = $" DELETE FROM `category` WHERE `id` = '{PelbeVanDb.MEs(id)}'; ";

			// A rename also rewrites the parent name in maincat.main and subcat.category.
			if (Category != oldCategoryName)
				_updateChildCatSql = $"UPDATE `maincat` SET `main`='{PelbeVanDb.MEs(Category)}' WHERE `main`='{PelbeVanDb.MEs(oldCategoryName)}'; UPDATE `subcat` SET `category`='{PelbeVanDb.MEs(Category)}' WHERE `category`='{PelbeVanDb.MEs(oldCategoryName)}'; ";

			// The push can set CatMoredetails.GalnorioId, so the details are serialized again
			// afterwards to store that id.
			await PushDepartmentToGalnorio();
			moredetails = JsonConvert.SerializeObject(CatMoredetails, ZendeRixHelper.JsonSettings);
			// Both null and empty PrinterId are written as SQL NULL.
			var _printerIdValue = string.IsNullOrEmpty(PrinterId)
				? "NULL"
				: "'" + PelbeVanDb.MEs(PrinterId) + "'";

			var _id = isNewDepartment
				? await PelbeVanBaseLanes.NextIdAsync("category", "id")
				: id;

			await PelbeVanDb.MySQLWorkAsync($@"{_deleteSql}{_updateChildCatSql}INSERT INTO `category` (`id`, `Discount`, `Category`, `Aliascat`, `Printer`, `printer_id`, `moredetails`) VALUES ('{PelbeVanDb.MEs(_id)}', '{Discount}', '{PelbeVanDb.MEs(Category)}', '{PelbeVanDb.MEs(AliasCat)}', '{PelbeVanDb.MEs(Printer)}', {_printerIdValue}, '{PelbeVanDb.MEs(moredetails)}');");

			if (reloadList)
			{
				_itemCategory.LastUpdated();
				_itemCategory.LoadCategories();
			}


			// Items are renamed only when an old name exists. The flag is true when items still
			// use the old name, and then only if the user answers Yes.
			if (Category != oldCategoryName && !string.IsNullOrEmpty(oldCategoryName))
			{

				var rows = await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`UID`) FROM `items` WHERE `Category` = '" + PelbeVanDb.MEs(oldCategoryName) + "'");
				var zeroRows = rows != "0";

				if (zeroRows)
				{
					zeroRows = await MessageBox2.GetService().ShowMD($"{rows} items found in items list with category name as `{oldCategoryName}`.\nDo you want to change this to {Category}?", "Change category name", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None) == Constants.MessageBoxResult.Yes;
				}

				if (zeroRows)
				{
					// last_updated is stamped so the changed items are seen as modified.
					var date = PelbeVanHelper1.TimeToEpoch(DateTime.Now);
					 await PelbeVanDb.MySQLWorkAsync($@" UPDATE  `items` SET `Category` = '{PelbeVanDb.MEs(Category)}', `last_updated`='{date}' WHERE (`Category` = '{PelbeVanDb.MEs(oldCategoryName)}'); ");
					// Keeps items already in memory in step with the database update.
					ApplyDepartmentRenameToLoadedItems(oldCategoryName, Category);
				}
			}

			isSaving = false;

			return true;
		}

		/// <summary>
		/// Does nothing when the integration is disabled or Category is blank. A missing GalnorioId
		/// is sent as null. A failed response or an exception leaves CatMoredetails unchanged and
		/// never stops the local save.
		/// </summary>
		private async Task PushDepartmentToGalnorio()
		{
			try
			{
				if (!_PelbevanSet.ecom.galnorio.Enable)
					return;

				if (string.IsNullOrWhiteSpace(Category))
					return;

				var request = new GalnorioCategoryPushRequest
				{
					GalnorioId = string.IsNullOrWhiteSpace(CatMoredetails?.GalnorioId)
					? null
					: CatMoredetails.GalnorioId,

					Name = Category,
					
					Level = "DEPARTMENT",
					Alias = AliasCat,
					ImageUrl = CatMoredetails?.ImageCategory?.url?.FirstOrDefault()
				};

				var response = await GalnorioHelper.UpsertCategoryAsync(request);

				if (!response.Ok || response.Data == null)
				{
					// Ignore Galnorio outage.
					return;
				}

				if (CatMoredetails != null && !string.IsNullOrWhiteSpace(response.Data.Id))
				{
					CatMoredetails.GalnorioId = response.Data.Id;
				}
			}
			catch (Exception)
			{
				// Local department save should continue.
			}
		}

		/// <summary>
		/// Requires both id and Category. Rows are deleted by Category name, not id, and items in
		/// that department are left with an empty Category.
		/// </summary>
		public async Task DeleteFromCategory(bool reloadList = true)
		{

			if (isSaving)
				return;

			isSaving = true;

			try
			{
				if (string.IsNullOrEmpty(id))
				{
					isSaving = false;
					return;
				}

				if (string.IsNullOrEmpty(Category))
				{
					isSaving = false;
					return;
				}

				if (await MessageBox2.GetService().ShowMD("Are you sure want delete this?", "Confirm Deletion", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question) == Constants.MessageBoxResult.Yes)
				{
					// Checked again because Category can change while the dialog is awaited.
					if (string.IsNullOrEmpty(Category))
					{
						isSaving = false;
						return;
					}
					
					await PelbeVanDb.MySQLWorkAsync("Delete From `category` where `Category`='" + PelbeVanDb.MEs(Category) + "'; " + " UPDATE  `items` SET `Category` = '' WHERE (`Category` = '" + PelbeVanDb.MEs(Category) + "'); ", "Deleted");

					MessageBox2.GetService().ShowS(Category + " is Deleted", "", 2);
					await _itemCategory.LastUpdated();

					if (reloadList)
					{
						await _itemCategory.LoadCategories();
					}
				}

				isSaving = false;

			}
			catch (Exception ex)
			{
				MessageBox2.GetService().Debug(ex.Message, "");
				isSaving = false;
			}

		}

		/// <summary>
		/// CatMoredetails is copied so editing the copy's details leaves the source's unchanged.
		/// </summary>
		public DepartmentModelSingle ShallowCopy()
		{
			var copy = (DepartmentModelSingle)this.MemberwiseClone();
			copy.CatMoredetails = CatMoredetails.ShallowCopy();
			return copy;
		}

		public void Dispose()
		{
			isEdit = false;
			id = string.Empty;
			oldCategoryName = string.Empty;
			Category = string.Empty;
			Discount = 0;
			Printer = string.Empty;
			PrinterId = null;
			AliasCat = string.Empty;
			OnlineIdGrid = (_PelbevanSet.ecom.woocom.Woo || _PelbevanSet.ecom.ecwid.Ecwid);
			CatMoredetails?.Dispose();
		}
	}

	public partial class CategorySingleModel : INotifyPropertyChanged, IDisposable
	{
		private string _id;
		private CategoryMoreDetails _catMoredetails;

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		public string Category
		{
			get => _category;
			set
			{
				if (_category == value)
					return;

				_category = value;
				OnPropertyChanged();
			}
		}
		public string Id
		{
			get => _id;
			set
			{
				if (_id == value)
					return;

				_id = value;
				OnPropertyChanged();
			}
		}
		public string Main
		{
			get => _main;
			set
			{
				if (_main == value)
					return;

				_main = value;
				OnPropertyChanged();
			}
		}

		public string Printer
		{
			get => _printer;
			set
			{
				if (_printer == value)
					return;

				_printer = value;
				OnPropertyChanged();
			}
		}
		public string PrinterId
		{
			get => _printerId;
			set
			{
				if (_printerId == value)
					return;

				_printerId = value;
				OnPropertyChanged();
				OnPropertyChanged(nameof(PrinterIdNames));
			}
		}

		[JsonIgnore]
		public string PrinterIdNames => ResolvePrinterConfigNames(PrinterId);

		public void RefreshPrinterIdNames()
		{
			OnPropertyChanged(nameof(PrinterIdNames));
		}

		public CategoryMoreDetails CatMoredetails
		{
			get => _catMoredetails ??= new CategoryMoreDetails();
			set
			{
				if (_catMoredetails == value)
					return;

				_catMoredetails = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Same rule as in DepartmentModelSingle: empty details are omitted from JSON.
		/// </summary>
		public bool ShouldSerializeCatMoredetails()
		{
			return JsonConvert.SerializeObject(CatMoredetails, ZendeRixHelper.JsonSettings) != "{}";
		}



		bool isSaving { get; set; } = false;

	};
}
