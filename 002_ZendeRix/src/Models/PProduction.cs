/*
 * Runs a production entry screen and its recipe upkeep against the MySQL tables items, production,
 * preproduction, batches, expence, journal and moredetails. ProductionVM edits one entry in
 * TempProduction, which the user picks through UIDSearch, SearchUID and SelectedItem. It adds
 * finished entries to prodLis, spreads expense lines over them with ReloadAdditionalExpence and
 * CalculateAverageCostValue, and SaveProd writes everything in one batched SQL call built by
 * SaveBatchDetails, SaveProductionDetails, SaveAdditionalExpence and SaveMoredetailsDetails.
 * Recipes go into each product's moredetails JSON through SavePreProductionClick, and
 * LoadAllPrePro moves production-table rows into that JSON and lists the recipes.
 * SaveAdditionalExpence fills two pending journal lists that SyncProductionJournalBalancesAsync
 * consumes only after the batch succeeds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Stock;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.PProduction;

namespace ZendeRix.Models
{
	public partial class PProduction
	{
		public partial class ProductionVM : ObservableObject, IDisposable
		{
			int _ff;
			public int ff
			{
				get
				{
					return _ff;
				}
				set
				{
					if (_ff == value)
					{
						return;
					}
					_ff = value;
					OnPropertyChanged(nameof(ff));
				}
			}

			[ObservableProperty]
			bool _isEdit;

			/// <summary>
			/// Set by EditProductionItemCommand and cleared by ClearRowEditing; while true,
			/// OnAddProductionClicked replaces _editingProductionItem in prodLis instead of
			/// appending a new row.
			/// </summary>
			[ObservableProperty]
			bool _isRowEditing;

			/// <summary>
			/// Holds the exact row object taken from prodLis.prodList for editing, so that
			/// UpdateProdList can find it by IndexOf and DeleteProductionItemCommand can detect it
			/// with ReferenceEquals.
			/// </summary>
			[JsonIgnore]
			PProduction.ProductionMain _editingProductionItem;

			/// <summary>
			/// Journal numbers whose ledger effect must be reversed (-1) after the next successful
			/// save; SaveAdditionalExpence fills it and SyncProductionJournalBalancesAsync empties
			/// it.
			/// </summary>
			List<string> _pendingJournalBalanceReversal = new List<string>();
			/// <summary>
			/// Journal numbers created by the current save whose ledger effect is applied (+1)
			/// after the batch succeeds, so balances move only when the journal rows were really
			/// written.
			/// </summary>
			List<string> _pendingJournalBalanceApply = new List<string>();

			AddExpProductionVM _additionalExpenceList;

			ObservableCollection<PrintTemplate> _PrintTemp;

			ObservableCollection<PProduction.ProductionMain> _producitonList;

			/// <summary>
			/// Filled by LoadAllPrePro with one entry per product that has a recipe (ingredients or
			/// byproducts); cleared and rebuilt on every reload.
			/// </summary>
			public ObservableCollection<PProduction.ProductionMain> ProMainList { get; set; } = new ObservableCollection<PProduction.ProductionMain>();
			public IEnumerable<ItemsSearchLibrary> PreProductionList { get; set; }
			/// <summary>
			/// Focus callbacks are assigned by the view and called with ?. so the view model still
			/// works when no view has set them.
			/// </summary>
			[JsonIgnore]public Action uidFocus { get; set; }
			[JsonIgnore]public Action MeasureFocus { get; set; }
			[JsonIgnore]public Action IngrediantItemFocus { get; set; }
			[JsonIgnore]public Action txtPreProdQtyFocus { get; set; }
			[JsonIgnore]public Action txtByPrdSearchFocus { get; set; }
			[JsonIgnore]public Action txtByPrdQtyFocus { get; set; }
			[JsonIgnore]public Action PreProductionListFocus { get; set; }

			/// <summary>
			/// Guard flag: while false, OnBatchNoChanged and OnProductionMfgChanged only raise
			/// notifications and skip batch regeneration and expiry recalculation, which lets batch
			/// values be copied from an existing record without being overwritten.
			/// </summary>
			public bool CanChangeBatch { get; set; } = true;

			/// <summary>
			/// Every read of these command properties builds a new RelayCommand around the same
			/// handler method.
			/// </summary>
			[JsonIgnore]
			public ICommand SavePreProductionBtn {
				get
				{
					return new RelayCommand(SavePreProductionClick);
				}
			}

			[JsonIgnore]
			public ICommand prodNewAdd
			{
				get
				{
					return new RelayCommand(prodNewClick);
				}
			}

			[JsonIgnore]
			public ICommand AddIngrediantBtn
			{
				get
				{
					return new RelayCommand(AddIngrediantClick);
				}
			}

			[JsonIgnore]
			public ICommand AddByPrdbtn
			{
				get
				{
					return new RelayCommand(AddByPrdClick);
				}
			}

			[JsonIgnore]
			public ICommand MainlistDelBtn
			{
				get
				{
					return new RelayCommand<ProductionMain>(MainlistDelClick);
				}
			}

			[JsonIgnore]
			public ICommand MainlistEditBtn
			{
				get
				{
					return new RelayCommand<ProductionMain>(MainlistEditClick);
				}
			}

			[JsonIgnore]
			public ICommand EditPreprdItemBtn
			{
				get
				{
					return new RelayCommand<PreProductionModel>(EditPreprdItemClick);
				}
			}

			[JsonIgnore]
			public ICommand DeltPreproItemBtn
			{
				get
				{
					return new RelayCommand<PreProductionModel>(DeltPreproItemClick);
				}
			}

			/// <summary>
			/// Writes one ingredient's location into the product's stored recipe: it reads
			/// moredetails from items, sets LocationId on the matching ingredient, saves with a
			/// fresh last_updated, then patches the cached item in ItemsModel._itemList the same
			/// way. It returns without doing anything on a null argument, an empty PrdId or stored
			/// text that is not valid JSON.
			/// </summary>
			public async Task SaveIngredientLocationAsync(ProductionMain main, PreProductionModel ingredient)
			{
				string locationId = "";
				int ingredientIndex = -1;
				try
				{
					if (main == null || ingredient == null || string.IsNullOrEmpty(main.PrdId))
					{
						return;
					}

					// The location is kept in its bare form, so a value such as "LC_12" is stored
					// as "12".
					locationId = PProduction.productionMore.NormalizeLocationId(ingredient.LocationId);
					// The ingredient's position in the in-memory list is captured so the local
					// function can match by position first; -1 when the ingredient is not in that
					// list.
					ingredientIndex = main.ProductMore.production.prePrd.IndexOf(ingredient);
					var uid = PelbeVanDb.MEs(main.PrdId);
					var moreRaw = await PelbeVanDb.MySQLStringAsync(
						"SELECT `moredetails` FROM `items` WHERE `UID` = '" + uid + "';");
					if (!ZendeRixHelper.IsValidJson(moreRaw))
					{
						return;
					}

					var more = JsonConvert.DeserializeObject<ItemsModel.more_details>(moreRaw);
					ApplyIngredientLocation(more);

					var json = JsonConvert.SerializeObject(more, ZendeRixHelper.JsonSettings);
					var lastUpdated = PelbeVanHelper1.TimeToEpoch(DateTime.Now);
					await PelbeVanDb.MySQLWorkAsync(
						$"UPDATE `items` SET `last_updated` = '{lastUpdated}', `moredetails` = '{PelbeVanDb.MEs(json)}' WHERE `UID` = '{uid}';");

					// The same change goes into the cached item so later reads of
					// ItemsModel._itemList agree with the row just written; a missing item or
					// moredetails is absorbed by the null checks in ApplyIngredientLocation.
					ApplyIngredientLocation(ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == main.PrdId)?.moredetails);
				}
				catch (Exception ex)
				{
					MessageBox2.GetService().ShowE(ex.Message);
				}

				// Closes over locationId, ingredientIndex and ingredient; it only changes an
				// existing entry and never adds one, so a recipe without that ingredient is left
				// unchanged.
				void ApplyIngredientLocation(ItemsModel.more_details more)
				{
					var ingredients = more?.production?.prePrd;
					if (ingredients == null || ingredients.Count == 0)
					{
						return;
					}

					// Matching by position first keeps the right row when the same uid appears
					// twice: with index 2 and ingredients[2].uid equal to ingredient.uid that row
					// is used, otherwise the first entry with that uid is taken.
					var match = ingredientIndex >= 0
						&& ingredientIndex < ingredients.Count
						&& ingredients[ingredientIndex].uid == ingredient.uid
							? ingredients[ingredientIndex]
							: ingredients.FirstOrDefault(x => x.uid == ingredient.uid);
					if (match != null)
					{
						match.LocationId = locationId;
					}
				}
			}

			/// <summary>
			/// Removes the clicked ingredient from the entry being edited; a null argument is
			/// ignored.
			/// </summary>
			void DeltPreproItemClick(PreProductionModel prodMd)
			{
				if (prodMd != null)
				{
					TempProduction.ProductMore.production.removeprep(prodMd);
				}
			}

			/// <summary>
			/// Hands the ingredient to editprep, which moves it into PreProdTemp for editing and
			/// takes it out of the list.
			/// </summary>
			void EditPreprdItemClick(PreProductionModel prodMd)
			{
				if (prodMd != null)
				{
					TempProduction.ProductMore.production.editprep(prodMd);
				}
			}

			/// <summary>
			/// Loads the chosen recipe into TempProduction through SearchProductionItem; errors are
			/// shown instead of thrown because this is an async void handler.
			/// </summary>
			async void MainlistEditClick(ProductionMain main)
			{
				try
				{
					if (main != null)
					{
						await PelbeVanItemHelper.SearchProductionItem(TempProduction, main.PrdId);
					}
				}
				catch (Exception ex)
				{
					MessageBox2.GetService().ShowE(ex.Message);
				}
			}


			/// <summary>
			/// Removes a product's recipe after a Yes answer: it re-reads moredetails from items,
			/// clears its production section, writes it back with porc emptied, deletes any
			/// production-table rows for that product and reloads ProMainList.
			/// </summary>
			private async void MainlistDelClick(ProductionMain main)
			{
				try
				{

					if (main != null)
					{
						bool Yes = await MessageBox2.GetService().ShowMD("Are you sure delete this item", "Delete " + main.PrdId + " item", Constants.MessageBoxButton.YesNo) == Constants.MessageBoxResult.Yes;
						if (Yes)
						{
							var _uid = PelbeVanDb.MEs(main.PrdId);
							var _moredetails = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `items` WHERE `UID` = '" + _uid + "'; ");
							if (ZendeRixHelper.IsValidJson(_moredetails))
							{
								// When the stored text is not valid JSON the in-memory ProductMore
								// of the clicked entry is used instead.
								main.ProductMore = JsonConvert.DeserializeObject<ItemsModel.more_details>(_moredetails);
							}
							// Disposing the production section resets ingredients, byproducts,
							// batch and quantities to defaults, so the JSON written next carries
							// an empty recipe.
							main.ProductMore.production.Dispose();
							var _json = JsonConvert.SerializeObject(main.ProductMore, ZendeRixHelper.JsonSettings);
							// Both statements go in one call; emptying porc keeps the product out
							// of the items half of the query in LoadAllPrePro, so it drops from
							// the list after the reload.
							await PelbeVanDb.MySQLWorkAsync(@"DELETE FROM production WHERE prd_id = '" + _uid + @"'; 
                            UPDATE `items` SET `porc` = '', `moredetails`='" + PelbeVanDb.MEs(_json) + @"' WHERE `UID` = '" + _uid + @"'; ");
							await LoadAllPrePro();
							OnPropertyChanged(nameof(ProMainList));
						}
					}


				}
				catch (Exception ex)
				{
					MessageBox2.GetService().ShowE(ex.Message);
				}
			}

			/// <summary>
			/// Checks, in order, product, production quantity, byproduct and byproduct quantity;
			/// the first failure shows an alert, moves focus to the matching field and stops.
			/// </summary>
			private void AddByPrdClick(object obj)
			{
				try
				{
					if (TempProduction.PrdId == "")
					{
						MessageBox2.GetService().Alert("Product cannot be empty");
						uidFocus?.Invoke();
						return;
					}
					else if (TempProduction.ProductMore.production.ByProdTemp.PrdQty == 0)
					{
						MessageBox2.GetService().Alert("Production quantity cannot be zero");
						MeasureFocus?.Invoke();
						return;
					}
					else if (TempProduction.ProductMore.production.ByProdTemp.uid == "")
					{
						MessageBox2.GetService().Alert("Byproduct cannot be empty");
						txtByPrdSearchFocus?.Invoke();
						return;
					}
					else if (TempProduction.ProductMore.production.ByProdTemp.qty == 0)
					{
						MessageBox2.GetService().Alert("Byproduct quantity cannot be zero", "Quantity zero");
						txtByPrdQtyFocus?.Invoke();
						return;
					}
					// The byproduct is stamped with the current production quantity before being
					// stored, so its PrdQty matches the entry it belongs to.
					TempProduction.ProductMore.production.ByProdTemp.PrdQty = TempProduction.ProductMore.production.PrdQty;
					// A copy goes into ByPrd and the temp object is disposed afterwards, leaving
					// ByProdTemp empty for the next byproduct.
					TempProduction.ProductMore.production.ByPrd.Add(TempProduction.ProductMore.production.ByProdTemp.ShallowCopy());
					TempProduction.ProductMore.production.HasByPrd = true;
					TempProduction.ProductMore.production.ByProdTemp.Dispose();
					txtByPrdSearchFocus?.Invoke();
				}
				catch (Exception ex)
				{
					MessageBox2.GetService().ShowI(ex.Message);
				}
			}


			/// <summary>
			/// Starts the edit state from a new ProductionMain assigned to the backing field, so
			/// OnTempProductionChanged does not run here.
			/// </summary>
			public ProductionVM()
			{
				_mainPrd = new ProductionMain();
				PelbeVanItemHelper.LoadItems();
				LoadPrintTemplates();
				LoadSettings();
				ProductionFocus?.Invoke();
				uidFocus?.Invoke();
				// InitialLoad is started without awaiting it, so the constructor returns while
				// IsLoading is still true.
				InitialLoad();
			}

			/// <summary>
			/// Opens an existing entry when _main is given (IsEdit true) or a blank one otherwise;
			/// assigning TempProduction runs OnTempProductionChanged and assigning UIDSearch runs
			/// SearchUID.
			/// </summary>
			public ProductionVM(PProduction.ProductionMain _main)
			{
				if (_main != null)
				{
					TempProduction = _main.ShallowCopy();
					IsEdit = true;

				}
				else
				{
					TempProduction = new PProduction.ProductionMain();
					IsEdit = false;
				}

				UIDSearch = TempProduction.PrdId;
				OnPropertyChanged(nameof(TempProduction));
				// Copies batch number, manufacturing date and date from the entry with
				// CanChangeBatch off, so these values are not regenerated while being loaded.
				InitBatchDetails();
				PelbeVanItemHelper.LoadItems();
				LoadSettings();
				ProductionFocus?.Invoke();
				uidFocus?.Invoke();
				InitialLoad();

			}

			/// <summary>
			/// Runs the load steps in order between IsLoading true and false: settings first
			/// because LoadPrintTemplates reads settings.BarcodeJson, and items before
			/// LoadAllPrePro because it looks products up in ItemsModel._itemList.
			/// </summary>
			public async Task InitialLoad()
			{
				IsLoading = true;
				await LoadSettings();
				LoadPrintTemplates();
				await PelbeVanItemHelper.LoadItems();
				await LoadAllPrePro();
				IsLoading = false;
			}


			/// <summary>
			/// Adds PreProdTemp to the recipe after the same field-by-field checks as
			/// AddByPrdClick; the added copy gets its location list built from the product's
			/// LocationId.
			/// </summary>
			private void AddIngrediantClick(object obj)
			{
				try
				{
					if (TempProduction.PrdId == "")
					{
						MessageBox2.GetService().Alert("Product cannot be empty");
						uidFocus?.Invoke();
						return;
					}
					else if (TempProduction.ProductMore.production.PreProdTemp.PrdQty == 0)
					{
						MessageBox2.GetService().Alert("Production quantity cannot be zero");
						MeasureFocus?.Invoke();
						return;
					}
					else if (TempProduction.ProductMore.production.PreProdTemp.uid == "")
					{
						MessageBox2.GetService().Alert("Materials/Ingredient cannot be empty");
						IngrediantItemFocus?.Invoke();
						return;
					}
					else if (TempProduction.ProductMore.production.PreProdTemp.qty == 0)
					{
						MessageBox2.GetService().Alert("Materials/Ingredient quantity cannot be zero", "Quantity zero");
						txtPreProdQtyFocus?.Invoke();
						return;
					}
					// The ingredient takes the current production quantity so its scaled amounts
					// are computed against the right batch size.
					TempProduction.ProductMore.production.PreProdTemp.PrdQty = TempProduction.ProductMore.production.PrdQty;
					var _ingredient = TempProduction.ProductMore.production.PreProdTemp.ShallowCopy();
					TempProduction.ProductMore.production.prePrd.Add(_ingredient);
					_ingredient.LoadLocationList(TempProduction.ProductMore.production.LocationId);
					TempProduction.ProductMore.production.HasPrePrd = true;
					TempProduction.ProductMore.production.PreProdTemp.Dispose();
					OnPropertyChanged("prePrd");
					IngrediantItemFocus?.Invoke();

				}
				catch (Exception ex)
				{
					MessageBox2.GetService().ShowI(ex.Message);
				}
			}

			/// <summary>
			/// Opens the add-item dialog preset to the production type, then reloads the cached
			/// items.
			/// </summary>
			private async void prodNewClick(object obj)
			{
				PelbeVanItemHelper2.GetService().OpenAddItem(Constants.ItemsType.production);
				await PelbeVanItemHelper.LoadItems();
			}

			/// <summary>
			/// Saves the recipe in TempProduction into the product's items row; a null ingredient
			/// list returns silently, an empty product alerts, and an empty list shows a message
			/// without saving.
			/// </summary>
			private async void SavePreProductionClick(object obj)
			{
				try
				{

					if (TempProduction.ProductMore.production.prePrd == null)
					{
						return;
					}
					else if (TempProduction.PrdId == "")
					{
						MessageBox2.GetService().Alert("Product cannot be empty");
						uidFocus?.Invoke();
						return;
					}
					else if (TempProduction.ProductMore.production.prePrd.Count > 0)
					{
						// All is used as a loop: the lambda returns true for every element, so
						// each ingredient has bp, tx and sp set to 0 before the recipe is
						// serialized.
						TempProduction.ProductMore.production.prePrd.All((x) =>
						{
							x.bp = 0; x.tx = 0; x.sp = 0;
							return true;
						});

						TempProduction.ProductMore.production.Time = "";
						var json = JsonConvert.SerializeObject(TempProduction.ProductMore, ZendeRixHelper.JsonSettings);
						var _lastUpdate = PelbeVanHelper1.TimeToEpoch(DateTime.Now);
						// One call deletes the product's production-table rows and updates the
						// items row with porc 'production', the recipe total as cost and the new
						// moredetails JSON.
						var query = @"DELETE FROM production WHERE prd_id = '" + PelbeVanDb.MEs(TempProduction.PrdId) + @"'; " +
									$@"UPDATE `items` SET " +
									$@"`porc` = 'production', " +
									$@"`last_updated` = '{_lastUpdate}', " +
									$@"`cost` = '{TempProduction.ProductMore.production.totalBp}', " +
									$@"`moredetails`='{PelbeVanDb.MEs(json)}' " +
									$@"WHERE `UID` = '{PelbeVanDb.MEs(TempProduction.PrdId)}'; ";
						await PelbeVanDb.MySQLWorkAsync(query);
						await PelbeVanItemHelper.InsertUserLogs(TempProduction.PrdId, TempProduction.ProductMore.production.totalBp, "PreProduction", "items", "PreProduction", string.IsNullOrEmpty(TempProduction.PrdId));

						// TempProduction is reset only after the write and the log succeed; on an
						// exception the entry stays on screen.
						TempProduction.Dispose();
						await PelbeVanItemHelper.LoadItems();
						await LoadAllPrePro();
					}
					else
					{
						MessageBox2.GetService().ShowI("PreProduction data null");
					}
				}
				catch (Exception ex)
				{
					MessageBox2.GetService().ShowE(ex.Message);
				}
			}

			/// <summary>
			/// Works in two phases: it first moves any rows of the production table into the
			/// recipes stored in items, then rebuilds ProMainList from both sources. Exceptions go
			/// to the debug message and are swallowed.
			/// </summary>
			private async Task LoadAllPrePro()
			{
				try
				{
					double cnt1 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`id`) FROM `production`;"));
					// The migration only runs when the production table still has rows; otherwise
					// only the list is rebuilt.
					if (cnt1 > 0)
					{
						MessageBox2.GetService().ShowS(cnt1.ToString() + " items will be move to items master");
						List<string> updatedUID = new List<string>();
						string last_uid = "";

						// Rows are ordered by prd_id so all rows of one product arrive together;
						// null columns become empty strings.
						await foreach (var row in PelbeVanDb.MySQLStreamAsync<PreProductionIngredientRow>(
									"SELECT `prd_id`, `ingredient_id`, `ingredient_qty` FROM `production` ORDER BY `prd_id`",
									r => new PreProductionIngredientRow
									{
										PrdId = r["prd_id"] is DBNull ? "" : r["prd_id"].ToString(),
										IngredientId = r["ingredient_id"] is DBNull ? "" : r["ingredient_id"].ToString(),
										IngredientQty = r["ingredient_qty"] is DBNull ? "" : r["ingredient_qty"].ToString()
									}, ""))
						{
							// A new product id starts a new group: rows for A, A, B give
							// updatedUID [A, B].
							if (last_uid != row.PrdId)
							{
								last_uid = row.PrdId;
								updatedUID.Add(last_uid);
							}
							var ingredient_id = row.IngredientId;
							var ingredient_qty = ZendeRixHelper.ToDouble(row.IngredientQty);
							// Ingredients are added only to products present in the item cache;
							// the name is null when the ingredient itself is not cached.
							var _item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == last_uid);
							if (_item != null)
							{
								var ingredient_name = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == ingredient_id)?.Name;
								_item.moredetails.production.prePrd.Add(new PreProductionModel()
								{
									uid = ingredient_id,
									qty = ingredient_qty,
									name = ingredient_name
								});
							}
						}
						List<string> deleteFromPreProd = new List<string>();
						var Tim = PelbeVanHelper1.TimeToEpoch(DateTime.Now);
						// Each cached product is marked as production unless it already is
						// production or on-demand, stamped with one shared time and saved; only
						// these products are then deleted from the production table.
						foreach (var item in updatedUID)
						{
							var _item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == item);
							if (_item != null)
							{
								if (_item.porc != Constants.ItemsType.production && _item.porc != Constants.ItemsType.OnDemandProduct)
								{
									_item.porc = Constants.ItemsType.production;
								}
								_item.LastUpdated = Tim;
								deleteFromPreProd.Add(item);
								await _item.UpdateToDB(false, true);
							}
						}
						if (deleteFromPreProd.Any())
						{
							await PelbeVanDb.MySQLWorkAsync("DELETE FROM `production` WHERE `prd_id` IN (" + string.Join(", ", deleteFromPreProd.Select(x => "'" + PelbeVanDb.MEs(x) + "'")) + ")");
						}

					}
					// UNION ALL followed by GROUP BY gives each UID once, whether it comes from
					// the production table, from items with porc 'production', or from both.
					var query = "SELECT `UID` AS 'UID' FROM (" +
								"SELECT distinct(`prd_id`) AS 'UID' FROM production " +
								"UNION ALL " +
								"SELECT `UID` FROM items WHERE `porc` = 'production'" +
								")x GROUP BY `UID`;";
					// The list is cleared before streaming, so a failure partway leaves only the
					// entries read so far.
					ProMainList.Clear();
					await foreach (var row in PelbeVanDb.MySQLStreamAsync<Production>(query,
						r => new Production
						{
							PrdId = r.GetString("UID")
						}))
					{
						var MainProduct = new PProduction.ProductionMain();
						await PelbeVanItemHelper.SearchProductionItem(MainProduct, row.PrdId.ToString());
						// Only products whose loaded recipe has at least one ingredient or
						// byproduct are listed; a copy is stored.
						if (MainProduct.ProductMore.production.HasPrePrd || MainProduct.ProductMore.production.HasByPrd)
						{
							ProMainList.Add(MainProduct.ShallowCopy());
						}
					}					
					OnPropertyChanged(nameof(ProMainList));
				}
				catch (Exception ex)
				{
					MessageBox2.GetService().Debug(ex.Message);
					return;
				}
			}

			[JsonIgnore]
			public Action ProductionFocus { get; set; }

			[JsonIgnore]
			public ICommand AddProductionCommand
			{
				get
				{
					return new RelayCommand(OnAddProductionClicked);
				}
			}

			/// <summary>
			/// Opens the add-item dialog with a new item already set to the production type.
			/// </summary>
			[JsonIgnore]
			public ICommand AddNewItemCommand
			{
				get
				{
					return new RelayCommand(e =>
					{
						ItemsMain item = new ItemsMain();
						item.porc = ZendeRix.Constants.ItemsType.production;
						PelbeVanInventoryHelper2.GetService().ShowItemAdd(item);
					});
				}
			}

			/// <summary>
			/// Runs PelbeVanUpdates.MoveProductionIdToNewColumn; the view can bind its visibility
			/// to ShowFixProductionIDsButton, which follows the Debug setting.
			/// </summary>
			public ICommand FixProductionIDsCommand
			{
				get
				{
					return new RelayCommand(e =>
					{
						PelbeVanUpdates.MoveProductionIdToNewColumn();
					});
				}
			}

			public bool ShowFixProductionIDsButton => SettingsModel._PelbevanSet.Debug;

			/// <summary>
			/// Validates TempProduction and moves it into prodLis: product id, product name and
			/// PreProdTemp.PrdQty above zero are required; batch number and dates are filled from
			/// the screen fields or rejected when the settings demand them.
			/// </summary>
			private void OnAddProductionClicked(object obj)
			{
				try
				{
					if (string.IsNullOrEmpty(TempProduction.PrdId))
					{
						MessageBox2.GetService().Alert("Product not selected");
						return;
					}
					else if (string.IsNullOrEmpty(TempProduction.prodname))
					{
						MessageBox2.GetService().Alert("Product name cannot be empty");
						return;
					}
					else if (TempProduction.ProductMore.production.PreProdTemp.PrdQty <= 0)
					{
						MessageBox2.GetService().Alert("Please enter a valid Quantity");
						return;
					}
					else if (settings.ShowBatchNo && string.IsNullOrEmpty(TempProduction.ProductMore.production.BatchNo))
					{
						// With batch numbers on and none stored in the entry, the screen's BatchNo
						// is taken; if that is empty too the entry is refused.
						if (!string.IsNullOrEmpty(BatchNo))
						{
							TempProduction.ProductMore.production.BatchNo = BatchNo;
						}
						else
						{
							MessageBox2.GetService().Alert("Production have no Batch Number. Please fix it first.");
							return;
						}
					}
					// HasBatch is set whenever a batch number exists, even when batch numbers are
					// switched off in settings.
					if (!string.IsNullOrEmpty(TempProduction.ProductMore.production.BatchNo))
					{
						TempProduction.ProductMore.production.HasBatch = true;
					}
					if (settings.checkManDate)
					{
						// With checkManDate on, a missing manufacturing date is taken from
						// ProductionMfg; expiry has no fallback and must already be set.
						if (!TempProduction.ProductMore.production.mfg.HasValue)
						{
							if (ProductionMfg.HasValue)
							{
								TempProduction.ProductMore.production.mfg = ProductionMfg;
							}
							else
							{
								MessageBox2.GetService().Alert("Production have no manufacturing Date. Please fix it first.");
								return;
							}
						}
					}
					if (settings.checkManDate)
					{
						if (!TempProduction.ProductMore.production.exp.HasValue)
						{
							MessageBox2.GetService().Alert("Production have no expiry Date. Please fix it first.");
							return;
						}
					}
					// Scales each ingredient to this run: Estqty is qty times PrdQty unrounded and
					// CalcQty is the same rounded to 3 decimals, so qty 0.3333 with PrdQty 3 gives
					// Estqty 0.9999 and CalcQty 1.
					TempProduction.ProductMore.production.prePrd.All((x) =>
					{
						x.Estqty = x.qty * TempProduction.ProductMore.production.PrdQty;
						x.CalcQty = Math.Round(x.qty * TempProduction.ProductMore.production.PrdQty, 3);
						x.PrdQty = TempProduction.ProductMore.production.PrdQty;
						return true;
					});
					TempProduction.ProductMore.production.ByPrd.All((x) =>
					{
						x.Estqty = x.qty * TempProduction.ProductMore.production.PrdQty;
						x.CalcQty = Math.Round(x.qty * TempProduction.ProductMore.production.PrdQty, 3);
						x.PrdQty = TempProduction.ProductMore.production.PrdQty;
						return true;
					});
					// The flags are recomputed from the lists, so removing every line before
					// adding clears them.
					TempProduction.ProductMore.production.HasPrePrd = (TempProduction.ProductMore.production.prePrd.Count > 0);
					TempProduction.ProductMore.production.HasByPrd = (TempProduction.ProductMore.production.ByPrd.Count > 0);
					// Copies the item's variant onto the production so the stock keys written
					// later match the variant sold.
					PProduction.productionMore.ApplyVariantFromProductMore(TempProduction.ProductMore);

					// Both branches pass a copy and the list methods copy it again, so the row
					// kept in prodLis is never TempProduction itself, which is reset below.
					if (IsRowEditing && _editingProductionItem != null)
					{
						prodLis.UpdateProdList(_editingProductionItem, TempProduction.ShallowCopy());
					}
					else
					{
						prodLis.AddProdList(TempProduction.ShallowCopy());
					}
					ClearRowEditing();

					TempProduction.Dispose();
					DisposeTempValues();
					// Re-spreads the expense lines now that the list and its totals have changed.
					ReloadAdditionalExpence();
					// Setting SelectedItem to null raises the notification and stops there, so no
					// product search runs.
					SelectedItem = null;
					SearchKey = String.Empty;
					UIDSearch = String.Empty;
				}
				catch (Exception ex)
				{
					MessageBox2.GetService().ShowS(ex.Message);
				}
			}

			void ClearRowEditing()
			{
				IsRowEditing = false;
				_editingProductionItem = null;
			}

			/// <summary>
			/// Sum of all expense line amounts; 0 when there are none.
			/// </summary>
			public double TotalAdditionalExpence => AdditionalExpence.expencelist.Sum(x => x.Amount);

			public AddExpProductionVM AdditionalExpence
			{
				get
				{
					// Created on first read, so callers never see null.
					return _additionalExpenceList ?? (_additionalExpenceList = new AddExpProductionVM());
				}
				set
				{
					if (_additionalExpenceList == value)
					{
						return;
					}
					_additionalExpenceList = value;
					OnPropertyChanged(nameof(AdditionalExpence));
				}
			}

			/// <summary>
			/// Replaces settings from settings/ProductionSettings.json; a missing file or invalid
			/// JSON keeps the current settings, and a JSON null gives defaults.
			/// </summary>
			private async Task LoadSettings()
			{
				if (!File.Exists(@"settings/ProductionSettings.json"))
				{
					return;
				}
				var _settins = await ZendeRixHelper.FromFileAsync(@"settings/ProductionSettings.json");
				if (ZendeRixHelper.IsValidJson(_settins))
				{
					settings = JsonConvert.DeserializeObject<productionSettings>(_settins) ?? new productionSettings();
				}
			}

			public ObservableCollection<PrintTemplate> PrintTemp
			{
				get
				{
					return _PrintTemp ?? (_PrintTemp = new ObservableCollection<PrintTemplate>());
				}
				set
				{
					_PrintTemp = value;
				}
			}

			/// <summary>
			/// Rebuilds PrintTemp from the barcode files, then picks a template only when
			/// settings.BarcodeJson is empty.
			/// </summary>
			public void LoadPrintTemplates()
			{
				PrintTemp?.Clear();
				var _barcodeList = new SettingsModel.PrintBarcodeList();
				_barcodeList.LoadBarcodeFiles();
				if (_barcodeList.Barcode.Count > 0)
				{
					foreach (var item in _barcodeList.Barcode)
					{
						PrintTemp?.Add(item);
					}
				}
				OnPropertyChanged(nameof(PrintTemp));

				if (PrintTemp != null && PrintTemp.Any() && string.IsNullOrEmpty(settings.BarcodeJson))
				{
					// Choice order: the name marked IsDefault in BarcodeList if a template has
					// that file name (case-insensitive), else the global barcode name whether
					// listed or not, else the first template.
					var defaultName = SettingsModel._PelbevanSet.BarcodeList?
						.FirstOrDefault(x => x.IsDefault)?.Name;
					if (string.IsNullOrWhiteSpace(defaultName))
					{
						defaultName = SettingsModel._PelbevanSet.barcode;
					}
					// Example: IsDefault name "A" with no such template and global barcode "B"
					// stores "B"; with both empty the first template's file name is stored.
					if (!string.IsNullOrWhiteSpace(defaultName) && PrintTemp.Any(x =>
							string.Equals(x.fileName, defaultName, StringComparison.OrdinalIgnoreCase)))
					{
						settings.BarcodeJson = defaultName;
					}
					else if (!string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.barcode))
					{
						settings.BarcodeJson = SettingsModel._PelbevanSet.barcode;
					}
					else
					{
						settings.BarcodeJson = PrintTemp.First().fileName;
					}
					OnPropertyChanged(nameof(settings));
				}
			}

			/// <summary>
			/// Copies batch, manufacturing date and date from the current entry with CanChangeBatch
			/// off so the setters neither regenerate the batch nor recompute expiry; setting
			/// ProductionDate also writes the date back into TempProduction.
			/// </summary>
			private void InitBatchDetails()
			{
				CanChangeBatch = false;
				BatchNo = _mainPrd.ProductMore.production.BatchNo;
				ProductionMfg = _mainPrd.ProductMore.production.mfg;
				ProductionDate = _mainPrd.date;
				CanChangeBatch = true;
			}

			public ObservableCollection<ProductionMain> ProductionList
			{
				get
				{
					return _producitonList ?? (_producitonList = new ObservableCollection<ProductionMain>());
				}
				set
				{
					_producitonList = value;
				}
			}

			/// <summary>
			/// The rows of the production being entered; SaveProd, the expense spreading and the
			/// stock updates all iterate prodList.
			/// </summary>
			ProductionMainList _prodList;
			public ProductionMainList prodLis
			{
				get
				{
					return _prodList ?? (_prodList = new ProductionMainList());
				}
				set
				{
					if (_prodList == value)
					{
						return;
					}
					_prodList = value;
					OnPropertyChanged(nameof(prodLis));
				}
			}
			bool _IsLoading;
			public bool IsLoading
			{
				get
				{
					return _IsLoading;
				}
				set
				{
					if (_IsLoading == value)
					{
						return;
					}
					_IsLoading = value;
					OnPropertyChanged(nameof(IsLoading));
				}
			}

			productionSettings _settings;
			public productionSettings settings
			{
				get
				{
					// Created with defaults on first read; LoadSettings replaces it with the file
					// contents.
					return _settings ?? (_settings = new productionSettings());
				}
				set
				{
					if (_settings == value)
					{
						return;
					}
					_settings = value;
					OnPropertyChanged(nameof(settings));
				}
			}

			PProduction.ProductionMain _mainPrd;

			/// <summary>
			/// A new reference runs OnTempProductionChanged; assigning the same object does
			/// nothing.
			/// </summary>
			public ProductionMain TempProduction
			{
				get
				{
					return _mainPrd ?? (_mainPrd = new PProduction.ProductionMain());
				}
				set
				{
					if (_mainPrd == value)
					{
						return;
					}
					_mainPrd = value;
					OnTempProductionChanged();
				}
			}

			/// <summary>
			/// After a new entry is assigned it regenerates the batch number (unchanged when
			/// auto-generation is off), refreshes manufacturing and expiry dates, normalizes the
			/// location and starts loading the location list for the product.
			/// </summary>
			void OnTempProductionChanged()
			{
				OnPropertyChanged(nameof(TempProduction));
				BatchNo = GenerateBatchNo(BatchNo);
				OnProductionMfgChanged();
				if (TempProduction?.ProductMore?.production != null)
				{
					TempProduction.ProductMore.production.LocationId =
						PProduction.productionMore.NormalizeLocationId(TempProduction.ProductMore.production.LocationId);
					// LocationList is started without awaiting it; the location list appears when
					// it completes.
					TempProduction.ProductMore.production.LocationList(TempProduction.PrdId);
				}
			}

			double _progressValue;

			/// <summary>
			/// Setting it also notifies ShownProgressValue, which formats it as a whole percentage.
			/// </summary>
			public double ProgressValue
			{
				get
				{
					return _progressValue;
				}
				set
				{
					if (_progressValue == value)
					{
						return;
					}
					_progressValue = value;
					OnPropertyChanged(nameof(ProgressValue));
					OnPropertyChanged(nameof(ShownProgressValue));
				}
			}
			public string ShownProgressValue
			{
				get
				{
					// Math.Round uses banker's rounding here, so 42.6 shows "43%" and 42.5 shows
					// "42%".
					return $"{Math.Round(ProgressValue)}%";
				}
			}

			ItemsMain _selectedItem;

			public ItemsMain SelectedItem
			{
				get
				{
					// Reading it never gives null: an empty ItemsMain is created when nothing is
					// selected.
					return _selectedItem ?? (_selectedItem = new ItemsMain());
				}
				set
				{
					if (_selectedItem == value)
					{
						return;
					}
					_selectedItem = value;
					OnPropertyChanged(nameof(SelectedItem));

					if (value == null)
					{
						return;
					}
					// A non-null selection starts OnSelectedItemChangedAsync without awaiting it.
					OnSelectedItemChangedAsync(value);
				}
			}

			/// <summary>
			/// Fills the search text and loads the chosen product's recipe into TempProduction,
			/// then copies batch data from the item.
			/// </summary>
			private async Task OnSelectedItemChangedAsync(ItemsMain value)
			{
				SearchKey = value.Name;
				// The backing field is written instead of UIDSearch because the UIDSearch setter
				// would run SearchUID again.
				if (_uidSearch != value.uidx)
				{
					_uidSearch = value.uidx;
					OnPropertyChanged(nameof(UIDSearch));
				}
				await PelbeVanItemHelper.SearchProductionItem(TempProduction, value.uidx, value);
				SyncBatchFromSelectedItem(value);
			}

			/// <summary>
			/// Runs only for batch items that already have a batch number; with CanChangeBatch off
			/// the batch and dates are copied without regeneration, and DateTime.MinValue dates are
			/// treated as missing.
			/// </summary>
			void SyncBatchFromSelectedItem(ItemsMain value)
			{
				if (value.moredetails?.isBatch != true || string.IsNullOrEmpty(value.moredetails.Batch?.BatchNo))
				{
					return;
				}
				CanChangeBatch = false;
				BatchNo = value.moredetails.Batch.BatchNo;
				if (value.moredetails.Batch.Mfg.HasValue && value.moredetails.Batch.Mfg != DateTime.MinValue)
				{
					ProductionMfg = value.moredetails.Batch.Mfg;
				}
				if (value.moredetails.Batch.Exp.HasValue && value.moredetails.Batch.Exp != DateTime.MinValue)
				{
					TempProduction.ProductMore.production.exp = value.moredetails.Batch.Exp;
				}
				CanChangeBatch = true;
			}

			string _uidSearch = string.Empty;
			/// <summary>
			/// Every change runs SearchUID, which may in turn set SelectedItem and write UIDSearch
			/// back.
			/// </summary>
			public string UIDSearch
			{
				get => _uidSearch;
				set
				{
					if (_uidSearch == value)
					{
						return;
					}
					_uidSearch = value;
					OnPropertyChanged(nameof(UIDSearch));
					SearchUID();
				}
			}

			/// <summary>
			/// Voucher-level details serialized into the moredetails table by
			/// SaveMoredetailsDetails; its AdditionalExpenseIdList tells SaveAdditionalExpence
			/// which expense rows the previous save created.
			/// </summary>
			ProductionMoreDetails _productionMore;
			public ProductionMoreDetails ProductionMore
			{
				get
				{
					return _productionMore ?? (_productionMore = new ProductionMoreDetails());
				}
				set
				{
					if (value == _productionMore)
					{
						return;
					}
					_productionMore = value;
					OnPropertyChanged(nameof(ProductionMore));
				}
			}

			/// <summary>
			/// Guard set by SearchUID while it assigns SelectedItem and UIDSearch, so those setters
			/// do not start another search.
			/// </summary>
			public bool SelectFromList { get; set; }

			/// <summary>
			/// Turns the typed or scanned text into a product id and selects the matching item;
			/// empty text or a running search returns at once.
			/// </summary>
			public void SearchUID()
			{
				if (SelectFromList)
				{
					return;
				}
				if (string.IsNullOrEmpty(UIDSearch))
				{
					return;
				}
				string SearKeyValue = PelbeVanDb.MEs(UIDSearch);

				// A central barcode prefix is removed wherever it occurs in the text once the text
				// starts with it.
				if (SearKeyValue.StartsWith(PelbevanPref._orgRules.CentralBarcodePrefix))
				{
					SearKeyValue = SearKeyValue.Replace(PelbevanPref._orgRules.CentralBarcodePrefix, "");
				}
				else if (SearKeyValue.StartsWith("$") && SearKeyValue.Length == 11)
				{
					// A "$" code of 11 characters takes characters 1 to 5 as the id, and a leading
					// zero is dropped by integer conversion: "$0012345678" gives "00123", then
					// "0123", then "123".
					var _uid = SearKeyValue.Substring(1, 5);
					if (_uid.StartsWith("0"))
					{
						_uid = ZendeRixHelper.ConvertToInt(_uid.Substring(1)).ToString();
					}
					SearKeyValue = _uid;
				}
				else if (SearKeyValue.StartsWith("$") && SearKeyValue.Length == 10)
				{
					// The 10-character "$" form does the same with characters 1 to 4.
					var _uid = SearKeyValue.Substring(1, 4);
					if (_uid.StartsWith("0"))
					{
						_uid = ZendeRixHelper.ConvertToInt(_uid.Substring(1)).ToString();
					}
					SearKeyValue = _uid;
				}

				// Candidates exclude child items, service types, rentals, subscriptions and
				// packages.
				var list = ItemsModel._itemList.ItemList.Where(x =>
					!x.moredetails.isChild &&
					!Constants.ItemsTypeHelper.IsServiceType(x.porc) &&
					x.porc != Constants.ItemsType.Rental &&
					x.porc != Constants.ItemsType.Subscription &&
					!(x.porc == Constants.ItemsType.package));

				if (list == null)
				{
					return;
				}

				if (list.Count() == 0)
				{
					return;
				}

				SelectFromList = true;

				// Match order is exact uidx, then code ignoring case, then CentralSyncId ignoring
				// case; the first hit in each step wins, and no hit clears the selection and the
				// search text.
				if (list.Where(x => x.uidx == SearKeyValue).Any())
				{
					SelectedItem = list.Where(x => x.uidx == SearKeyValue).First();
				}
				else if (list.Where(x => x.code.ToUpper() == SearKeyValue.ToUpper()).Any())
				{
					SelectedItem = list.Where(x => x.code.ToUpper() == SearKeyValue.ToUpper()).First();
				}
				else if (list.Where(x => x.moredetails.CentralSyncId.ToUpper() == SearKeyValue.ToUpper()).Any())
				{
					SelectedItem = list.Where(x => x.moredetails.CentralSyncId.ToUpper() == SearKeyValue.ToUpper()).First();
				}
				else
				{
					SelectedItem = null;
					SearchKey = string.Empty;
				}
				// The decoded id is written back while the guard is still on, so this assignment
				// does not search again.
				UIDSearch = SearKeyValue;
				SelectFromList = false;
			}

			string _searchKey = string.Empty;
			public string SearchKey
			{
				get
				{
					return _searchKey;
				}
				set
				{
					if (_searchKey == value)
					{
						return;
					}
					_searchKey = value;
					OnPropertyChanged(nameof(SearchKey));

				}
			}

			public IAsyncCommand SaveProductionCommand
			{
				get
				{
					return new RelayCommandAsync(
						async e =>
						{
							await SaveProd(false);
						});
				}
			}

			public IAsyncCommand SavePrintProductionCommand
			{
				get
				{
					return new RelayCommandAsync(
						async e =>
						{
							await SaveProd(true);
						});
				}
			}

			/// <summary>
			/// Loads a row from prodLis into the editor as a copy, fills batch and dates with
			/// CanChangeBatch off, and remembers the original row for replacement.
			/// </summary>
			public ICommand EditProductionItemCommand
			{
				get
				{
					return new RelayCommand<PProduction.ProductionMain>(e =>
						{
							if (e == null)
							{
								return;
							}

							TempProduction = e.ShallowCopy();
							UIDSearch = e.PrdId;
							CanChangeBatch = false;
							ProductionDate = e.date;
							ProductionMfg = e.ProductMore.production.mfg;
							BatchNo = e.ProductMore.production.BatchNo;
							CanChangeBatch = true;
							// The expense share is cleared in the editing copy;
							// ReloadAdditionalExpence, run when the row is added back, assigns it
							// again.
							TempProduction.ProductMore.production.AdditionalCost = 0;
							_editingProductionItem = e;
							IsRowEditing = true;
						});
				}
			}

			public ICommand SettingCommand
			{
				get
				{
					return new RelayCommand(e =>
					{
						PelbeVanMainHelper2.GetService().OpenProductionSettings(this);
					});
				}
			}

			/// <summary>
			/// After a Yes answer the row is removed and expenses are spread again; deleting the
			/// row being edited also ends row editing so a later add appends instead of replacing.
			/// </summary>
			public ICommand DeleteProductionItemCommand
			{
				get
				{
					return new RelayCommand<PProduction.ProductionMain>(async e =>
						{
							var answer = await MessageBox2.GetService().ShowMD("Are you sure you want to delete this production entry for " + e.prodname + "?",
								"Delete Production Entry", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question) ==
								Constants.MessageBoxResult.Yes;
							if (answer)
							{
								if (e == null)
								{
									return;
								}
								if (ReferenceEquals(e, _editingProductionItem))
								{
									ClearRowEditing();
								}

								prodLis.prodList.Remove(e);

								ReloadAdditionalExpence();
							}
						});
				}
			}

			public ICommand UIDSearchCommand
			{
				get
				{
					return new RelayCommand(e =>
					{
						// Reloads the product's recipe for the id already in TempProduction; the
						// task is not awaited.
						PelbeVanItemHelper.SearchProductionItem(TempProduction, TempProduction.PrdId);
					});
				}
			}

			public ICommand NewAdditionalExpence
			{
				get
				{
					return new RelayCommand(_ =>
					{
						// After the expense dialog closes the expenses are spread again.
						PelbeVanMainHelper2.GetService().OpenAdditionalExpence(AdditionalExpence);

						ReloadAdditionalExpence();
					});
				}
			}

			/// <summary>
			/// Spreads TotalAdditionalExpence over the rows in proportion to each row's totalBp and
			/// then recomputes average costs; when there are no expense lines every row's share and
			/// percentage go back to 0.
			/// </summary>
			public void ReloadAdditionalExpence()
			{
				OnPropertyChanged(nameof(TotalAdditionalExpence));
				if (prodLis?.prodList == null || (prodLis.prodList.Any() == false && TotalAdditionalExpence <= 0))
				{
					foreach (var producedItem in prodLis.prodList.Where(x => x.ProductMore.production.AdditionalCost > 0))
					{
						producedItem.ProductMore.production.AdditionalCost = 0;
						producedItem.ProductMore.production.AdditionalPercent = 0;
						producedItem.ProductMore.production.InputChange();
					}
					CalculateAverageCostValue();
					return;
				}
				else if (AdditionalExpence.expencelist.Any() == false)
				{
					foreach (var producedItem in prodLis.prodList)
					{
						producedItem.ProductMore.production.AdditionalCost = 0;
						producedItem.ProductMore.production.AdditionalPercent = 0;
						producedItem.ProductMore.production.InputChange();
					}
					CalculateAverageCostValue();
					return;
				}
				// With a total cost of 0 or less no share is assigned, since the proportion would
				// divide by that total.
				var TotalCost = prodLis.TotalCost;
				if (TotalCost <= 0)
				{
					return;
				}
				if (TotalAdditionalExpence != 0)
				{

					foreach (var producedItem in prodLis.prodList)
					{
						// Example with no earlier share: expenses 100 over rows with totalBp 300
						// and 100 (total 400) give 75 and 25, and AdditionalPercent 75 / 300 × 100
						// = 25.
						var prodtotalBp = producedItem.ProductMore.production.totalBp;
						var costPercentage = prodtotalBp / TotalCost;
						var additionalCost = TotalAdditionalExpence * costPercentage;
						producedItem.ProductMore.production.AdditionalCost = additionalCost;
						producedItem.ProductMore.production.AdditionalPercent = (additionalCost / prodtotalBp) * 100;
						producedItem.ProductMore.production.InputChange();
					}
				}
				// The totals only change through the rows, so the list is told to notify them.
				prodLis.OnChangeProductList();
				CalculateAverageCostValue();
			}

			/// <summary>
			/// Sets each row's AverageCostValue to a weighted average of the stock on hand at the
			/// current item cost and the quantity produced at its production cost.
			/// </summary>
			public void CalculateAverageCostValue()
			{
				if (prodLis?.prodList == null || prodLis.prodList.Any() == false)
				{
					return;
				}
				foreach (var producedItem in prodLis.prodList)
				{
					producedItem.ProductMore.production.AverageCostValue = 0;
					// Stock is summed over all rows in ItemSearchList for the product; cost comes
					// from the cached item and is 0 when the item is not cached.
					var currentStock = ItemsModel._itemList.ItemSearchList
						.Where(x => x.UID == producedItem.PrdId)
						.Sum(x => x.Stock);

					var productPurchasePrice = ItemsModel._itemList.ItemList
						.FirstOrDefault(x => x.uidx == producedItem.PrdId)?.cost ?? 0;

					var currentQty = producedItem.ProductMore.production.PrdQty;
					var currentProductionCost = producedItem.ProductMore.production.totalBp;

					// When editing (ProductionId is already set), exclude the previous production from
					// the calculation so AverageCostValue reflects only the current edit's delta.
					var netQty = currentQty;
					var netTotal = currentProductionCost;
					if (!string.IsNullOrEmpty(ProductionId))
					{
						netQty = currentQty - producedItem.ProductMore.production.PrevPrdQty;
						netTotal = currentProductionCost - producedItem.ProductMore.production.PrevTotalBp;
					}

					// Example: 10 in stock at cost 5 plus 5 produced for 40 gives (50 + 40) / 15 =
					// 6.
					var newTotalCost = currentStock * productPurchasePrice + netTotal;
					var newTotalUnits = currentStock + netQty;
					var productionCostPrice = productPurchasePrice;
					// A unit total within 1e-9 of zero keeps the purchase price, and a negative
					// unit total gives 0.
					if (Math.Abs(newTotalUnits) > 1e-9)
					{
						if (newTotalUnits > 0)
						{
							productionCostPrice = newTotalCost / newTotalUnits;
						}
						else
						{
							productionCostPrice = 0;
						}
					}
					// The result is rounded to the currency's number of decimals.
					producedItem.ProductMore.production.AverageCostValue =
						Math.Round(productionCostPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
				}
			}

			string _productionId = string.Empty;
			/// <summary>
			/// Empty means a new voucher: SaveProd then takes a new production number, and Dispose
			/// empties it again.
			/// </summary>
			public string ProductionId
			{
				get
				{
					return _productionId;
				}
				set
				{
					if (_productionId == value)
					{
						return;
					}
					_productionId = value;
					OnPropertyChanged(nameof(ProductionId));
				}
			}

			/// <summary>
			/// Checks the rows, fixes the voucher number and stock-posting mode, updates item
			/// costs, builds one SQL batch and runs it; only after a successful write does it post
			/// journals, log, update stock and optionally print barcodes, then reset for the next
			/// entry.
			/// </summary>
			private async Task SaveProd(bool print)
			{
				if (prodLis.prodList == null)
				{
					return;
				}
				if (!prodLis.prodList.Any())
				{
					MessageBox2.GetService().Alert("Production items was null");
					return;
				}
				if (settings.ShowBatchNo)
				{
					if (prodLis.prodList.Any(x => string.IsNullOrEmpty(x.ProductMore.production.BatchNo)))
					{
						MessageBox2.GetService().Alert("One or more production entries are missing a Batch Number. Please resolve this issue before proceeding.");
						return;
					}
				}
				if (settings.checkManDate)
				{
					if (prodLis.prodList.Any(x => !x.ProductMore.production.mfg.HasValue || !x.ProductMore.production.exp.HasValue))
					{
						MessageBox2.GetService().Alert("One or more production entries are missing Mfg/Exp Date. Please resolve this issue before proceeding.");
						return;
					}
				}
				string InsertMainQuery = "";

				// Checked before the number is assigned, because ProductionId is not empty
				// afterwards.
				bool isNewProduction = string.IsNullOrEmpty(ProductionId);
				if (isNewProduction)
				{
					var _no = await ZendeRixHelper.GetInvoiceNo(Constants.VoucherRefMode.production, true);
					ProductionId = _no;
				}

				// Stock is held back when the PostProduction privilege is on, except when an
				// earlier save already posted stock: privilege on with a new voucher defers,
				// privilege on while editing a posted voucher does not, privilege off never does.
				var postWhenPrivilegeHigher = IsPostProductionPrivilegeEnabled();
				var editingPostedProduction = !isNewProduction &&
					prodLis.prodList.Any(x => x.ProductMore.production.StockPosted && !x.ProductMore.production.PendingPostProduction);
				var deferStock = postWhenPrivilegeHigher && !editingPostedProduction;

				// Every row gets the same posting state, so StockPosted is always the opposite of
				// PendingPostProduction after this loop.
				foreach (var prod in prodLis.prodList)
				{
					prod.ProductMore.production.PendingPostProduction = deferStock;
					prod.ProductMore.production.StockPosted = !deferStock;
					if (deferStock && string.IsNullOrEmpty(prod.ProductMore.production.QualityCheckStatus))
					{
						prod.ProductMore.production.QualityCheckStatus = string.Empty;
					}
				}

				// Average costs must be current before UpdateItemDetails writes them as item
				// costs; when that update fails the voucher is not written at all.
				CalculateAverageCostValue();
				if (!deferStock && !await UpdateItemDetails())
				{
					return;
				}
				// The four fragments are concatenated in this order into one call, so batches,
				// rows, expenses and voucher details are written together.
				InsertMainQuery += SaveBatchDetails(deferStock);
				InsertMainQuery += SaveProductionDetails();
				InsertMainQuery += await SaveAdditionalExpence();
				InsertMainQuery += SaveMoredetailsDetails();

				if (await PelbeVanDb.MySQLWorkAsync(InsertMainQuery))
				{
					// Journal balances move only here, after the rows exist.
					await SyncProductionJournalBalancesAsync();
					MessageBox2.GetService().ShowS(
						deferStock
							? "Production (" + ProductionId + ") saved. Stock will update after post production."
							: "Production (" + ProductionId + ") added successfully",
						"Production Added");
					foreach (var item in prodLis.prodList)
					{
						await PelbeVanItemHelper.InsertUserLogs(item.PrdId, item.ProductMore.production.totalBp, "Production", "preproduction", "Production", string.IsNullOrEmpty(item.idx));
					}
					// Held stock skips stock updates, reloads and barcode printing;
					// ApplyPendingStockAsync runs that part later.
					if (!deferStock)
					{
						await UpdateStockAvailable();
						await PelbeVanItemHelper.LoadItems();
						await PelbeVanItemHelper.LoadBatches();
						await PelbeVanItemHelper.RefreshItemStock(true);
						if (print && settings.ShowBarcode)
						{
							if (prodLis.prodList.Any(x => x.ProductMore.production.Sticker > 0))
							{
								await AddProductionBarcodeItems();
							}
						}
					}
					// Dispose also resets settings to their defaults, so LoadSettings reads the
					// file again for the next entry.
					Dispose();
					await LoadSettings();
					AdditionalExpence.Dispose();
					TempProduction?.ClearPreviousStockAvailable();
				}
			}

			/// <summary>
			/// Fills the shared barcode list after a Yes answer and prints it: a product's
			/// printable tiny packs each give one label record, otherwise a Sticker count above 0
			/// gives one, and byproducts get records only from their printable tiny packs.
			/// </summary>
			async Task AddProductionBarcodeItems()
			{
				try
				{
					var _msg = await MessageBox2.GetService().ShowMD("Barcode print", "Are you sure?\n", Constants.MessageBoxButton.YesNo);
					if (_msg != Constants.MessageBoxResult.Yes)
					{
						return;
					}
					BarcodeModel._barcodeList.Dispose();
					foreach (var production in prodLis.prodList)
					{
						var tinyPrints = production.ProductMore.production.TinyPacks
							?.Where(p => p.Print && p.Qty > 0).ToList();
						if (tinyPrints != null && tinyPrints.Count > 0)
						{
							foreach (var tiny in tinyPrints)
							{
								// The label count is the pack quantity rounded with a minimum of
								// 1, so 2.4 gives 2 and 0.3 gives 1; it is written into Sticker
								// because AddProductionBarcodeValues reads it from there.
								production.ProductMore.production.Sticker = (int)Math.Max(1, Math.Round(tiny.Qty));
								AddProductionBarcodeValues(production);
							}
						}
						else if (production.ProductMore.production.Sticker > 0)
						{
							AddProductionBarcodeValues(production);
						}

						foreach (var byProduct in production.ProductMore.production.ByPrd ?? Enumerable.Empty<PreProductionModel>())
						{
							var byTinyPrints = byProduct.TinyPacks?.Where(p => p.Print && p.Qty > 0).ToList();
							if (byTinyPrints == null || byTinyPrints.Count == 0)
							{
								continue;
							}
							foreach (var tiny in byTinyPrints)
							{
								var qty = (int)Math.Max(1, Math.Round(tiny.Qty));
								AddByProductBarcodeValues(production, byProduct, qty);
							}
						}
					}
					PrintProductionBarcode();
				}
				catch (Exception ex)
				{
					MessageBox2.GetService().ShowE(ex.Message);
				}
			}

			/// <summary>
			/// Products missing from the item cache get no label.
			/// </summary>
			void AddProductionBarcodeValues(ProductionMain production)
			{
				var itemMain = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == production.PrdId);
				if (itemMain == null)
				{
					return;
				}
				var productionMore = production.ProductMore.production;
				AddBarcodeValues(itemMain, production.PrdId, production.prodname, productionMore.Sticker, productionMore);
			}

			/// <summary>
			/// A blank byproduct id, a count of 0 or less, or an uncached item gives no label; the
			/// byproduct name is used when it is set, otherwise the item name.
			/// </summary>
			void AddByProductBarcodeValues(ProductionMain production, PreProductionModel byProduct, int stickerQty)
			{
				if (string.IsNullOrWhiteSpace(byProduct.uid) || stickerQty <= 0)
				{
					return;
				}
				var itemMain = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == byProduct.uid);
				if (itemMain == null)
				{
					return;
				}
				AddBarcodeValues(itemMain, byProduct.uid, byProduct.name ?? itemMain.Name, stickerQty, production.ProductMore.production);
			}

			/// <summary>
			/// Builds one label record from the cached item plus the production's batch and dates
			/// and appends a copy to the shared list; Qty holds the number of labels.
			/// </summary>
			void AddBarcodeValues(ItemsMain item, string prdId, string fallbackName, int stickerQty, PProduction.productionMore prod)
			{
				BarcodeModel.BarcodeSingle single = new BarcodeModel.BarcodeSingle();
				// The item's UID is used when present, otherwise the production id.
				var ID = !string.IsNullOrEmpty(item.UID) ? item.UID : prdId;
				// Each record gets its own id as 32 hex digits without dashes.
				single.UniqId = Guid.NewGuid().ToString("N");
				single.id = ID;
				single.UID = item.uidx;
				single.name = item.Name ?? fallbackName;
				single.NameAli = item.NameAli;
				single.MRP = item.MRP;
				single.code = item.code;
				single.SP = item.SellingPrice;
				single.Tax = item.VAT;
				single.OP = item.SellingPrice1;
				single.WP = item.SellingPrice2;
				single.SPCtn = item.SellingPriceCtn;
				single.size = item.size;
				single.Desc = item.Description;
				single.Nick = item.moredetails?.StockDetails?.nick ?? "";
				single.Color = item.moredetails?.StockDetails?.Colour ?? "";
				single.ArticleNo = item.moredetails?.StockDetails?.ArticleNo ?? "";
				single.BatchNo = prod.BatchNo ?? "";
				if (prod.exp.HasValue)
				{
					// Dates are stored both as yyyy-MM-dd and as dd-MM-yyyy, so templates can use
					// either form; absent dates leave those fields as they are.
					single.BatchExp = prod.exp.Value.ToString("yyyy-MM-dd");
					single.ExpDate = prod.exp.Value.ToString("dd-MM-yyyy");
					single.ExpireDate = prod.exp.Value.ToString("dd-MM-yyyy");
				}
				if (prod.mfg.HasValue)
				{
					single.BatchMfg = prod.mfg.Value.ToString("yyyy-MM-dd");
					single.ManDate = prod.mfg.Value.ToString("dd-MM-yyyy");
					single.ManufactureDate = prod.mfg.Value.ToString("dd-MM-yyyy");
				}
				single.Brnd = item.Brand;
				single.qtyin = item.Quantityin;
				single.Qty = stickerQty;
				single.BuyingPrice = item.BuyingPrice;
				BarcodeModel._barcodeList.Data?.Add(single.ShallowCopy());
			}

			/// <summary>
			/// Expands the shared list into one row per printed label and prints it through the
			/// resolved template, then empties the shared list.
			/// </summary>
			void PrintProductionBarcode()
			{
				try
				{
					var _barcodeList = new BarcodeModel.BarcodeList();
					foreach (var barcodeSingle in BarcodeModel._barcodeList.Data)
					{
						if (barcodeSingle.Qty != 0)
						{
							// A record with Qty 3 becomes 3 rows; Qty 0 gives none.
							for (var i = 1; i <= barcodeSingle.Qty; i++)
							{
								_barcodeList.Data.Add(barcodeSingle.ShallowCopy());
							}
						}
					}

					// Nothing is printed, and the shared list is left as it is, when no labels
					// result.
					if (_barcodeList.Data.Count == 0)
					{
						return;
					}

					var barcodeTemplate = SettingsModel._PelbevanSet.ResolveBarcodePrintTemplateFileName(settings.BarcodeJson, 1);
					// PRN templates print through PrnTemplateHelper; other templates are read from
					// the print folder, created if missing, and printed only when PrintMethod is
					// "document".
					if (SettingsModel._PelbevanSet.UsePrnForBarcode(barcodeTemplate))
					{
						PrnTemplateHelper.RunWithFormatProfile(
							barcodeTemplate,
							() => PrintBulid2.GetService().PrnPrint(_barcodeList));
					}
					else
					{
						var rootFolder = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
						if (!Directory.Exists(rootFolder))
						{
							Directory.CreateDirectory(rootFolder);
						}
						var resolvedFile = SettingsModel._PelbevanSet.ResolveBarcodePrintTemplateFileName(barcodeTemplate, 1);
						var barcodePrint = File.ReadAllText(Path.Combine(rootFolder, resolvedFile));

						if (SettingsModel._PelbevanSet.PrintMethod == "document")
						{
							PrintBulid.PrintBarcodeDocAll(barcodePrint, SettingsModel._PelbevanSet.BarcodePrinter, ZendeRix.cs.ZendeRixHelper.ToDataTablex1(_barcodeList.Data));
						}
					}

					BarcodeModel._barcodeList.Data.Clear();
					_barcodeList.Dispose();
				}
				catch (Exception ex)
				{
					MessageBox2.GetService().ShowE(ex.Message);
				}
			}

			/// <summary>
			/// Returns the SQL that replaces this voucher's expense rows, or an empty string when
			/// there are no expense lines. Creating the account with id -10 when it is missing runs
			/// right away, outside the returned batch.
			/// </summary>
			private async Task<string> SaveAdditionalExpence()
			{
				if (AdditionalExpence.expencelist.Any() == false)
				{
					return string.Empty;
				}

				var SelectedAccount = AccountsModel._financeAccounts._accounts
					.Any(account => account.id == "-10") ? AccountsModel._financeAccounts._accounts
					.First(account => account.id == "-10") : new GeneralFinanceAccounts();

				if (string.IsNullOrEmpty(SelectedAccount.id))
				{
					if (await PelbeVanDb.MySQLWorkAsync(@"INSERT INTO accounts (`id`,`AccountName`,`Alias`,`Group`,`subGroup`,`Address`,`Address1`,`taxble`,`TaxRegNo`,`OpDate`,
						`Opening`,`status`) VALUES ('-10','Production Expence','Production Expence','15','168','','','0','','" + DateTime.Today.ToString("yyyy-MM-dd") + @"','0','')"))
					{
						await AccountsModel._financeAccounts.LastUpdated();
						AccountsModel._financeAccounts.LoadAccounts();
					}
				}

				// Ids saved by the previous save of this voucher are deleted first, so re-saving
				// replaces the expense rows instead of adding to them.
				var idList = string.Join(", ", ProductionMore.AdditionalExpenseIdList.Select(x => "'" + PelbeVanDb.MEs(x) + "'"));
				var DeleteExpenceId = !ProductionMore.AdditionalExpenseIdList.Any() ? string.Empty
					: " DELETE FROM expence WHERE expid IN (" + idList + "); ";
				var journalDeleteSql = string.Empty;
				// Journal numbers stored in those old expense rows are read now, their journal
				// rows are deleted in the batch, and their balances are queued for reversal.
				if (ProductionMore.AdditionalExpenseIdList?.Any() == true)
				{
					var oldJournalRefs = new List<string>();
					var refSql = "SELECT COALESCE(JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.journalRef')), '') AS journalRef " +
					             "FROM `expence` WHERE `expid` IN (" + idList + ") " +
					             "AND COALESCE(JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.journalRef')), '') != '';";
					await foreach (var jr in PelbeVanDb.MySQLStreamAsync(refSql, r => r.IsDBNull(0) ? "" : r.GetString(0)))
					{
						if (!string.IsNullOrEmpty(jr))
						{
							oldJournalRefs.Add(jr);
						}
					}
					if (oldJournalRefs.Any())
					{
						journalDeleteSql = string.Join("", oldJournalRefs.Distinct().Select(jv =>
							" DELETE FROM `journal` WHERE `jvno` = '" + PelbeVanDb.MEs(jv) + "';"));
					}
					_pendingJournalBalanceReversal = oldJournalRefs.Distinct().ToList();
				}
				else
				{
					_pendingJournalBalanceReversal = new List<string>();
				}
				// Both sets ignore case; existingExpenseIds holds the previous save's ids and
				// assignedExpenseIds the ids already used in this save.
				var existingExpenseIds = new HashSet<string>(
					ProductionMore.AdditionalExpenseIdList ?? new System.Collections.ObjectModel.ObservableCollection<string>(),
					StringComparer.OrdinalIgnoreCase);
				var assignedExpenseIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				foreach (var exp in AdditionalExpence.expencelist)
				{
					// A line gets a new expense number when its id is empty, "0", not from the
					// previous save, or already used by another line: with previous ids {E1} and
					// lines E1, E1 and blank, the first keeps E1 and the other two get new
					// numbers.
					if (string.IsNullOrEmpty(exp.ExpenseId) || exp.ExpenseId == "0"
						|| !existingExpenseIds.Contains(exp.ExpenseId) || !assignedExpenseIds.Add(exp.ExpenseId))
					{
						var _no = await ZendeRixHelper.GetInvoiceNo(Constants.VoucherRefMode.expense, true);
						var formattedExpenseId = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(Constants.VoucherRefMode.expense, _no);
						if (!string.IsNullOrEmpty(formattedExpenseId))
						{
							// A number that formats to empty leaves the old id in place.
							exp.ExpenseId = formattedExpenseId;
						}
						assignedExpenseIds.Add(exp.ExpenseId);
					}
				}
				var InsertQuery = " " + DeleteExpenceId + journalDeleteSql + @" INSERT INTO `expence` (`Date`, `Expence`, `PayeeName`,`Amount`, `RefNo`,`PayeeRef`, `Payee`,`locaction`,`account`,
                `acoountref`,`expid`,`tax`,`moredetails`) VALUES ";

				var _values = new List<string>();
				var journalValues = new List<string>();
				var prodExpName = PelbeVanDb.MEs(SelectedAccount.AccountName ?? "Production Expence");
				var narration = PelbeVanDb.MEs("Production Expense (" + ProductionId + ")");

				foreach (var exp in AdditionalExpence.expencelist)
				{
					// Journal-type lines get a new journal number plus a debit row on the
					// production expense account and a matching credit row on the line's own
					// account.
					if (string.Equals(exp.ExpenseType, "Journal", StringComparison.OrdinalIgnoreCase))
					{
						var jvNo = await ZendeRixHelper.GetInvoiceNo(Constants.VoucherRefMode.journal, true);
						var journalRef = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(Constants.VoucherRefMode.journal, jvNo);
						exp.cosMore.journalRef = journalRef;
						exp.cosMore.Mode = "Journal";
						exp.cosMore.Ref = exp.RefNo;
						var jvMore = PelbeVanDb.MEs(JsonConvert.SerializeObject(exp.cosMore, ZendeRixHelper.JsonSettings));
						var creditAccountName = PelbeVanDb.MEs(exp.AccountRef);
						var party = PelbeVanDb.MEs(string.IsNullOrWhiteSpace(exp.PayeeRef) ? exp.Description : exp.PayeeRef);
						// The two rows carry the same amount on opposite sides, so each journal
						// entry balances.
						journalValues.Add($"('{exp.Date:yyyy-MM-dd}', '{exp.Amount}', '0', '{party}', '{prodExpName}', '{narration}', '{journalRef}', '-10', '', '{jvMore}')");
						journalValues.Add($"('{exp.Date:yyyy-MM-dd}', '0', '{exp.Amount}', '{party}', '{creditAccountName}', '{narration}', '{journalRef}', '{exp.Account}', '', '{jvMore}')");
					}
					else
					{
						// Other lines default to the type "Expense", and the type is stored as the
						// mode in cosMore.
						if (string.IsNullOrEmpty(exp.ExpenseType))
						{
							exp.ExpenseType = "Expense";
						}
						exp.cosMore.Mode = exp.ExpenseType;
					}
					var _cosmore = JsonConvert.SerializeObject(exp.cosMore, ZendeRixHelper.JsonSettings);
					_values.Add($@"( '{exp.Date.ToString("yyyy-MM-dd")}', '{exp.Date.ToString("yyyy-MM-dd HH:mm:ss")}',
						'Production Expence', '{exp.Amount}', '{PelbeVanDb.MEs(exp.RefNo)}', '{PelbeVanDb.MEs(exp.PayeeRef)}','{SelectedAccount.id}','','{exp.Account}','{PelbeVanDb.MEs(exp.AccountRef ?? "")}',
						'{exp.ExpenseId}','','{PelbeVanDb.MEs(_cosmore)}')");
				}

				var journalPostSql = journalValues.Any()
					? " INSERT INTO `journal` (`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`, `ac`, `ParticulerId`, `moredetails`) VALUES "
						+ string.Join(", ", journalValues) + "; "
					: string.Empty;
				// The new journal numbers are queued for the +1 balance update after the batch
				// runs.
				_pendingJournalBalanceApply = AdditionalExpence.expencelist
					.Where(x => string.Equals(x.ExpenseType, "Journal", StringComparison.OrdinalIgnoreCase)
						&& !string.IsNullOrEmpty(x.cosMore?.journalRef))
					.Select(x => x.cosMore.journalRef)
					.Distinct()
					.ToList();
				// Deletes come first in the returned text, then the expense insert, then the
				// journal insert.
				return InsertQuery + string.Join(", ", _values) + "; " + journalPostSql;
			}

			/// <summary>
			/// Reverses the old journals before applying the new ones, then empties both lists so a
			/// later save does not apply them again.
			/// </summary>
			async Task SyncProductionJournalBalancesAsync()
			{
				foreach (var jvno in _pendingJournalBalanceReversal)
				{
					var lines = await PelbeVanAccountBalanceHelper.FetchJournalLinesByJvnoAsync(jvno);
					await PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(lines, -1);
				}
				foreach (var jvno in _pendingJournalBalanceApply)
				{
					var lines = await PelbeVanAccountBalanceHelper.FetchJournalLinesByJvnoAsync(jvno);
					await PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(lines, 1);
				}
				_pendingJournalBalanceReversal.Clear();
				_pendingJournalBalanceApply.Clear();
			}

			/// <summary>
			/// Stores ProductionMore for this voucher with the current expense ids, which
			/// SaveAdditionalExpence has just assigned, so it must be built after that method.
			/// </summary>
			public string SaveMoredetailsDetails()
			{
				ProductionMore.AdditionalExpenseIdList = new ObservableCollection<string>(
					AdditionalExpence.expencelist.Select(x => x.ExpenseId).ToList());

				var _moreDetails = PelbeVanDb.MEs(JsonConvert.SerializeObject(ProductionMore,
					ZendeRixHelper.JsonSettings));

				// Delete-then-insert keyed on ProductionId keeps one moredetails row per voucher.
				var Query2 = $" DELETE FROM moredetails WHERE `Table` = 'preproduction' AND `mode` = 'production' AND `RefNo` = '{ProductionId}'; " +
							 $"INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES ('{_moreDetails}', 'preproduction', 'production', '{ProductionId}'); ";
				return Query2;
			}

			/// <summary>
			/// Returns the SQL that replaces this voucher's batch rows; with stock held back each
			/// batch row goes in with a stock-in of 0.
			/// </summary>
			public string SaveBatchDetails(bool deferStock = false)
			{
				List<string> _values = new List<string>();
				string InsertMainQuery = "";
				string DeleteMainQuery = "";
				string _mainId = "";
				if (string.IsNullOrEmpty(ProductionId))
				{
					_mainId = ProductionId;
				}
				if (!string.IsNullOrEmpty(ProductionId))
				{
					// Earlier batch rows of this voucher are deleted first so a re-save does not
					// duplicate them.
					DeleteMainQuery = "DELETE FROM batches WHERE mode = 'PreProduction' AND `table_name` = 'preproduction' AND `ref_no` = '" + ProductionId + "'; ";
					_mainId = ProductionId;
				}
				foreach (var item in prodLis.prodList)
				{
					// A row writes a batch when it has a batch number and batch numbers are on, or
					// when checkManDate is on and it has a manufacturing or expiry date other than
					// DateTime.MinValue.
					if (string.IsNullOrEmpty(item.ProductMore.production.BatchNo) || !settings.ShowBatchNo)
					{
						if ((item.ProductMore.production.mfg.HasValue && item.ProductMore.production.mfg != DateTime.MinValue && settings.checkManDate) ||
							(item.ProductMore.production.exp.HasValue && item.ProductMore.production.exp != DateTime.MinValue && settings.checkManDate))
						{
						}
						else
						{
							continue;
						}
					}
					item.ProductMore.production.HasBatch = true;
					// An existing BatchId is kept so re-saves reuse the same id; otherwise a new
					// GUID is made.
					item.ProductMore.production.BatchId = string.IsNullOrEmpty(item.ProductMore.production.BatchId)
						? Guid.NewGuid().ToString()
						: item.ProductMore.production.BatchId;
					var stockIn = deferStock ? "0" : $"{item.ProductMore.production.PrdQty}";
					_values.Add($@"('{item.ProductMore.production.BatchId}',
                            '{PelbeVanDb.MEs(item.PrdId ?? "")}', '{_mainId}', 'preproduction', 'PreProduction', 
							'{PelbeVanDb.MEs(item.ProductMore.production.BatchNo ?? "")}', 
                            '{item.ProductMore?.production?.exp?.ToString("yyyy-MM-dd")}', 
                            '{item.ProductMore?.production?.mfg?.ToString("yyyy-MM-dd")}', 
                            '{stockIn}','0' ) ");
				}
				if (_values.Count > 0)
				{
					InsertMainQuery = "INSERT INTO batches (batch_id, uid, ref_no, table_name, mode, batchno, exp, mfg, stockin, stockout) VALUES ";
					InsertMainQuery += string.Join(", ", _values) + "; ";
				}
				return DeleteMainQuery + InsertMainQuery;
			}

			/// <summary>
			/// Returns the SQL that replaces every preproduction row of this voucher, one row per
			/// entry, all with the same ProductionDate.
			/// </summary>
			public string SaveProductionDetails()
			{

				string InsertMainQuery = "";
				var dateTimeString = ProductionDate.ToString("yyyy-MM-dd HH:mm:ss");
				List<string> _values = new List<string>();
				foreach (var pro in prodLis.prodList)
				{
					// Locations are stored in the LC_ form, for example "12" becomes "LC_12".
					if (!string.IsNullOrEmpty(pro.ProductMore.production.LocationId))
					{
						pro.ProductMore.production.LocationId =
							PProduction.productionMore.ToStockLocId(pro.ProductMore.production.LocationId);
					}
					PProduction.productionMore.ApplyVariantFromProductMore(pro.ProductMore);
					// The voucher number is written into each entry's JSON so the rows can be tied
					// back to it.
					pro.ProductMore.production.ProductionId = ProductionId;
					var _json = PelbeVanDb.MEs(JsonConvert.SerializeObject(pro.ProductMore.production, ZendeRixHelper.JsonSettings));
					_values.Add($@"('{dateTimeString}','{ProductionId}','{PelbeVanDb.MEs(pro.PrdId ?? "")}','{PelbeVanDb.MEs(pro.prodname)}','{pro.ProductMore.production.PrdQty}', '{_json}')");
				}
				if (_values.Count > 0)
				{
					InsertMainQuery =
						" DELETE FROM `preproduction` WHERE `production_id` = '" + ProductionId + "'; INSERT INTO `preproduction` (`date`, `production_id`, `ItemIDPre`, `ItemNamePre`, `QuantityPre`, `moredetails`) VALUES ";
					InsertMainQuery += string.Join(", ", _values) + "; ";
				}
				return InsertMainQuery;
			}

			/// <summary>
			/// Writes each produced item's new cost to items: the old cost goes into
			/// AverageOldCostValue and AverageCostValue becomes the cost.
			/// </summary>
			public async Task<bool> UpdateItemDetails()
			{
				bool result = false;

				foreach (var production in prodLis.prodList)
				{
					var item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == production.PrdId);
					if (item != null)
					{
						// A copy of the cached item is updated, so the cache changes only when
						// items are reloaded.
						var itemCopy = item.ShallowCopy(true);

						if (production.ProductMore.production.HasBatch)
						{
							itemCopy.moredetails.HasBatch = production.ProductMore.production.HasBatch;
						}

						production.ProductMore.production.AverageOldCostValue = itemCopy.cost;
						itemCopy.moredetails.production.ProductionId = ProductionId;
						itemCopy.cost = production.ProductMore.production.AverageCostValue;

						result = await itemCopy.UpdateToDB(true, true);
					}
				}

				// The returned value is the last UpdateToDB result; when no row's product is
				// cached it stays false, which makes SaveProd and ApplyPendingStockAsync stop.
				return result;
			}

			/// <summary>
			/// Posts stock held back by a deferred save: costs are recomputed and written (skipped
			/// when finishedGoodsOnly), stock is updated, caches are reloaded, and labels print
			/// when asked and any row has printable packs or stickers.
			/// </summary>
			public async Task<bool> ApplyPendingStockAsync(bool printBarcode, bool finishedGoodsOnly = false)
			{
				CalculateAverageCostValue();
				if (!finishedGoodsOnly && !await UpdateItemDetails())
				{
					return false;
				}

				await UpdateStockAvailable(finishedGoodsOnly);
				await PelbeVanItemHelper.LoadItems();
				await PelbeVanItemHelper.LoadBatches();
				await PelbeVanItemHelper.RefreshItemStock(true);

				var printedPacks = prodLis.prodList.Any(x =>
					(x.ProductMore.production.TinyPacks?.Any(p => p.Print && p.Qty > 0) == true)
					|| (x.ProductMore.production.ByPrd?.Any(by => by.TinyPacks?.Any(p => p.Print && p.Qty > 0) == true) == true));

				if (printBarcode)
				{
					if (printedPacks || prodLis.prodList.Any(x => x.ProductMore.production.Sticker > 0))
					{
						await AddProductionBarcodeItems();
					}
				}
				return true;
			}

			public static bool IsPostProductionPrivilegeEnabled()
			{
				return PelbevanPref._accessLimit?.stock?.PostProduction == true;
			}

			/// <summary>
			/// Builds the stock movements of every row and sends them in one update: finished goods
			/// and byproducts in, ingredients out.
			/// </summary>
			public async Task UpdateStockAvailable(bool finishedGoodsOnly = false)
			{
				List<StockAvailableModel> StockList = new List<StockAvailableModel>();
				foreach (var _mainProMaster in prodLis.prodList)
				{
					PProduction.productionMore.ApplyVariantFromProductMore(_mainProMaster.ProductMore);
					var prodMore = _mainProMaster.ProductMore.production;
					// Each tiny pack with a quantity above 0 becomes its own stock-in row at the
					// pack's location; the whole-quantity row below is used only when there are
					// none.
					var tinyPrints = prodMore.TinyPacks?.Where(p => p.Qty > 0).ToList();
					if (tinyPrints != null && tinyPrints.Count > 0)
					{
						foreach (var tiny in tinyPrints)
						{
							StockList.Add(new StockAvailableModel
							{
								Stock_in = tiny.Qty,
								Loc_id = PProduction.productionMore.ToStockLocId(tiny.LocationId) ?? string.Empty,
								Batch_id = prodMore.BatchNo ?? string.Empty,
								Variant_id = prodMore.StockVariantId ?? string.Empty,
								UID = _mainProMaster.PrdId,
								Stock_out = 0
							});
						}
					}
					else if (!finishedGoodsOnly && (!prodMore.PendingPostProduction || PostProductionLineVM.ShouldPostStock(prodMore.QualityCheckStatus)))
					{
						// Use TinyPackCount (tiny units) when the operator declared pack counts;
						// fall back to PrdQty (manufactured qty) for large-pack-only productions.
						StockList.Add(new StockAvailableModel
						{
							Stock_in = prodMore.TinyPackCount > 0 ? prodMore.TinyPackCount : prodMore.PrdQty,
							Loc_id = PProduction.productionMore.ToStockLocId(prodMore.LocationId),
							Batch_id = prodMore.BatchNo,
							Variant_id = prodMore.StockVariantId,
							UID = _mainProMaster.PrdId,
							Stock_out = 0
						});
					}

					// Ingredients are consumed only when stock is not held and not
					// finishedGoodsOnly: qty 0.25 per unit with PrdQty 10 takes out 2.5.
					if (!finishedGoodsOnly && !prodMore.PendingPostProduction && prodMore.prePrd.Any())
					{
						foreach (var _item in prodMore.prePrd)
						{
							StockList.Add(new StockAvailableModel
							{
								Stock_in = 0,
								UID = _item.uid,
								Loc_id = PProduction.productionMore.ToStockLocId(_item.LocationId),
								Variant_id = _item.IngredientStockVariantId,
								Stock_out = prodMore.PrdQty * _item.qty
							});
						}
					}
					if (prodMore.ByPrd.Any())
					{
						foreach (var _item in prodMore.ByPrd)
						{
							// Held byproducts go in only when their quality status allows posting;
							// otherwise a blank status also posts. This loop is not limited by
							// finishedGoodsOnly.
							if (prodMore.PendingPostProduction
								? PostProductionLineVM.ShouldPostStock(_item.QualityCheckStatus)
								: string.IsNullOrWhiteSpace(_item.QualityCheckStatus) || PostProductionLineVM.ShouldPostStock(_item.QualityCheckStatus))
							{
								var byPacks = _item.TinyPacks?.Where(p => p.Qty > 0).ToList();
								if (byPacks != null && byPacks.Count > 0)
								{
									foreach (var pack in byPacks)
									{
										StockList.Add(new StockAvailableModel
										{
											Stock_out = 0,
											UID = _item.uid,
											Stock_in = pack.Qty,
											Loc_id = PProduction.productionMore.ToStockLocId(pack.LocationId),
										});
									}
								}
								else
								{
									// Without packs the approved quantity is used, or qty times
									// PrdQty when none is approved; a result of 0 or less adds no
									// row.
									var approvedQty = _item.ApprovedQty > 0 ? _item.ApprovedQty : prodMore.PrdQty * _item.qty;
									if (approvedQty > 0)
									{
										StockList.Add(new StockAvailableModel
										{
											Stock_out = 0,
											UID = _item.uid,
											Stock_in = approvedQty
										});
									}
								}
							}
						}
					}
				}

				// When rows were loaded from an earlier save, their previous stock rows are passed
				// with the new list to ComparePrevStockAvailable before the update.
				if (prodLis.prodList.SelectMany(x => x.PreviousStockAvailable).Any())
				{
					PelbeVanItemHelper.ComparePrevStockAvailable(prodLis.prodList.SelectMany(x => x.PreviousStockAvailable).ToList(), StockList);
				}
				await PelbeVanItemHelper.UpdateStockAvailable(StockList);
			}

			/// <summary>
			/// Every change is also copied into TempProduction.date.
			/// </summary>
			public DateTime ProductionDate
			{
				get
				{
					return _productionDate;
				}
				set
				{
					if (_productionDate == value)
					{
						return;
					}
					_productionDate = value;
					OnProductionDateChanged();
				}
			}

			void OnProductionDateChanged()
			{
				OnPropertyChanged(nameof(ProductionDate));
				TempProduction.date = ProductionDate;
			}

			DateTime _productionDate = DateTime.Now;

			string _batchNo = string.Empty;
			/// <summary>
			/// Even an unchanged value is written into the current entry, so a newly assigned
			/// TempProduction still gets the screen's batch number.
			/// </summary>
			public string BatchNo
			{
				get
				{
					return _batchNo;
				}
				set
				{
					if (_batchNo == value)
					{
						TempProduction.ProductMore.production.BatchNo = value;
						return;
					}
					_batchNo = value;
					OnBatchNoChanged();
				}
			}

			/// <summary>
			/// Writes the batch number into the current entry; when the number is cleared while
			/// auto-generation and batch numbers are on, a new one is generated first, and that
			/// assignment re-enters this method once with the new value.
			/// </summary>
			void OnBatchNoChanged()
			{
				OnPropertyChanged(nameof(BatchNo));

				if (!CanChangeBatch)
				{
					return;
				}
				if (string.IsNullOrEmpty(BatchNo) && settings.BatchAutoGen && settings.ShowBatchNo)
				{
					BatchNo = GenerateBatchNo(BatchNo);
				}
				TempProduction.ProductMore.production.BatchNo = BatchNo;
			}

			//Generates Batch No
			private string GenerateBatchNo(string currentBatch)
			{
				// The current batch is returned unchanged unless batch numbers are shown,
				// auto-generation is on and a format is set.
				var newBatch = currentBatch;
				if (!settings.ShowBatchNo)
				{
					return newBatch;
				}
				if (!_settings.BatchAutoGen)
				{
					return newBatch;
				}
				if (string.IsNullOrEmpty(settings.BatchFormat))
				{
					return newBatch;
				}
				// Date formats use the manufacturing date when checkManDate is on and a real date
				// is set, otherwise the current time.
				var _mfg = DateTime.Now;
				if (TempProduction.ProductMore.production.mfg.HasValue && TempProduction.ProductMore.production.mfg != DateTime.MinValue && settings.checkManDate)
				{
					_mfg = TempProduction.ProductMore.production.mfg.Value;
				}
				switch (settings.BatchFormat)
				{
					case "randomnumber":
						newBatch = ZendeRixHelper.RandomNumber(1000000, 9999999).ToString();
						break;
					case "randomstring":
						newBatch = ZendeRixHelper.RandomString(7, false, true);
						break;
					case "yyyymmdd":
						newBatch = _mfg.ToString("yyyyMMdd");
						break;
					case "yymmdd":
						newBatch = _mfg.ToString("yyMMdd");
						break;
					case "mmdd":
						newBatch = _mfg.ToString("MMdd");
						break;
				}
				// Prefix and suffix wrap the result: prefix "P", suffix "X" and format
				// "randomstring" give "P", 7 random characters, then "X".
				newBatch = settings.BatchPref + newBatch + settings.BatchSuff;
				return newBatch;
			}

			private DateTime? _productionMfg;
			public DateTime? ProductionMfg
			{
				get
				{
					return _productionMfg;
				}
				set
				{
					if (_productionMfg == value)
					{
						return;
					}
					_productionMfg = value;
					OnProductionMfgChanged();
				}
			}

			/// <summary>
			/// Sets the entry's manufacturing date and the expiry derived from it, then regenerates
			/// the batch number; it does nothing while CanChangeBatch is off or when the product
			/// has no StockDetails.
			/// </summary>
			void OnProductionMfgChanged()
			{
				OnPropertyChanged(nameof(ProductionMfg));
				if (!CanChangeBatch)
				{
					return;
				}
				if (TempProduction.ProductMore == null || TempProduction.ProductMore.StockDetails == null)
				{
					return;
				}
				// An empty or DateTime.MinValue date is replaced by the current time; that
				// assignment runs this method again before the rest continues.
				if (ProductionMfg == null || ProductionMfg.Value == DateTime.MinValue)
				{
					ProductionMfg = DateTime.Now;
				}
				TempProduction.ProductMore.production.mfg = ProductionMfg;
				TempProduction.ProductMore.production.exp = TempProduction.FindExpiry(ProductionMfg.Value);
				BatchNo = GenerateBatchNo(BatchNo);
			}

			/// <summary>
			/// MemberwiseClone shares everything, so the entry, expenses, list and voucher details
			/// are replaced with copies through their setters and the expense spread is recomputed
			/// on the copy.
			/// </summary>
			public ProductionVM DeepCopy()
			{
				var copy = (ProductionVM)MemberwiseClone();
				copy.TempProduction = this.TempProduction?.ShallowCopy();
				// prodLis.ShallowCopy is a MemberwiseClone, so the copy still shares the same
				// prodList collection and its rows.
				copy.AdditionalExpence = this.AdditionalExpence.ShallowCopy();
				copy.prodLis = this.prodLis.ShallowCopy();
				copy.ProductionMore = this.ProductionMore?.ShallowCopy();
				copy.ReloadAdditionalExpence();
				return copy;
			}

			/// <summary>
			/// Returns the view model to a blank new voucher: settings go back to defaults, editing
			/// and row-editing end, and the entry, expenses, list and voucher details are emptied.
			/// </summary>
			public void Dispose()
			{
				settings.Dispose();
				IsEdit = false;
				ClearRowEditing();
				ProgressValue = 0;
				ProductionId = string.Empty;
				CanChangeBatch = true;
				TempProduction?.Dispose();
				AdditionalExpence.Dispose();
				prodLis.Dispose();
				ProductionMore?.Dispose();
				DisposeTempValues();
			}

			/// <summary>
			/// Clearing these runs their change handlers, so with auto-generation on a new batch
			/// number can appear, and with StockDetails present the manufacturing date becomes the
			/// current time.
			/// </summary>
			public void DisposeTempValues()
			{
				BatchNo = string.Empty;
				ProductionMfg = null;
			}

		}

		/// <summary>
		/// Extra voucher data saved as JSON in the moredetails table; sub-objects that serialize to
		/// "{}" are left out of the JSON.
		/// </summary>
		public class ProductionMoreDetails : ObservableObject, IDisposable
		{
			SalesModel.Shipment _shipmentX;
			SalesModel.OrderT _Orderx = new SalesModel.OrderT();
			SalesModel.InvPaymentModel _PayX = new SalesModel.InvPaymentModel();
			ObservableCollection<string> _additionalExpenseIdList;

			public SalesModel.Shipment ShipmentX
			{
				get
				{
					return _shipmentX ?? (_shipmentX = new SalesModel.Shipment());
				}
				set
				{
					if (value == _shipmentX)
					{
						return;
					}
					_shipmentX = value;
					OnPropertyChanged(nameof(ShipmentX));
				}
			}

			public bool ShouldSerializeShipmentx()
			{
				return JsonConvert.SerializeObject(ShipmentX, ZendeRixHelper.JsonSettings) != "{}";
			}

			public SalesModel.OrderT Orderx
			{
				get
				{
					return _Orderx;
				}
				set
				{
					if (_Orderx == value)
					{
						return;
					}
					_Orderx = value;
					OnPropertyChanged(nameof(Orderx));
				}
			}

			public bool ShouldSerializeOrderx()
			{
				return JsonConvert.SerializeObject(Orderx, ZendeRixHelper.JsonSettings) != "{}";
			}

			public SalesModel.InvPaymentModel PayX
			{
				get
				{
					return _PayX;
				}
				set
				{
					if (_PayX == value)
					{
						return;
					}
					_PayX = value;
					OnPropertyChanged(nameof(PayX));
				}
			}

			public bool ShouldSerializePayX()
			{
				return JsonConvert.SerializeObject(PayX, ZendeRixHelper.JsonSettings) != "{}";
			}

			public ObservableCollection<string> AdditionalExpenseIdList
			{
				get
				{
					return _additionalExpenseIdList ?? (_additionalExpenseIdList = new ObservableCollection<string>());
				}
				set
				{
					_additionalExpenseIdList = value;
				}
			}

			public bool ShouldSerializechk()
			{
				return AdditionalExpenseIdList?.Count > 0;
			}

			/// <summary>
			/// The copy gets its own shipment, order and payment copies and a new id list, so
			/// clearing one does not clear the other.
			/// </summary>
			public ProductionMoreDetails ShallowCopy()
			{
				var copy = (ProductionMoreDetails)this.MemberwiseClone();
				copy.ShipmentX = ShipmentX.ShallowCopy();
				copy.Orderx = Orderx.ShallowCopy();
				copy.PayX = PayX.ShallowCopy();
				copy.AdditionalExpenseIdList = new ObservableCollection<string>(AdditionalExpenseIdList ?? new ObservableCollection<string>());
				return copy;
			}

			/// <summary>
			/// Empties every part in place instead of replacing the objects.
			/// </summary>
			public void Dispose()
			{
				ShipmentX.Dispose();
				Orderx.Dispose();
				PayX.Dispose();
				AdditionalExpenseIdList?.Clear();
			}
		}

		public partial class productionSettings : ObservableObject, IDisposable
		{
			/// <summary>
			/// Settings read from settings/ProductionSettings.json; the defaults are everything
			/// off, format "randomstring" and empty prefix, suffix and barcode template.
			/// </summary>
			bool _checkManDate;
			[ObservableProperty]
			bool _showBatchNo;
			[ObservableProperty]
			bool _batchAutoGen;

			bool _showBarcode;

			[ObservableProperty]
			string _batchFormat = "randomstring";

			[ObservableProperty]
			string _batchPref = "";

			[ObservableProperty]
			string _batchSuff = "";

			string _barcodeJson = "";
			public bool checkManDate
			{
				get
				{
					return _checkManDate;
				}
				set
				{
					if (_checkManDate == value)
					{
						return;
					}
					_checkManDate = value;
					OnPropertyChanged(nameof(checkManDate));
				}
			}

			public bool ShowBarcode
			{
				get
				{
					return _showBarcode;
				}
				set
				{
					if (_showBarcode == value)
					{
						return;
					}
					_showBarcode = value;
					OnPropertyChanged(nameof(ShowBarcode));
				}
			}

			public string BarcodeJson
			{
				get
				{
					return _barcodeJson;
				}
				set
				{
					if (_barcodeJson == value)
					{
						return;
					}
					_barcodeJson = value;
					OnPropertyChanged(nameof(BarcodeJson));
				}
			}

			/// <summary>
			/// Resets every value to the field defaults; ProductionVM.Dispose calls it and SaveProd
			/// then reads the file again.
			/// </summary>
			public void Dispose()
			{
				checkManDate = false;
				ShowBarcode = false;
				ShowBatchNo = false;
				BatchAutoGen = false;
				BatchFormat = "randomstring";
				BatchPref = "";
				BatchSuff = "";
				BarcodeJson = "";
			}
		}

		/// <summary>
		/// Flat row of one product and one ingredient with cost and quantity, each property raising
		/// a change notice only when its value changes.
		/// </summary>
		public class PreProductionExcel : INotifyPropertyChanged
		{
			public event PropertyChangedEventHandler PropertyChanged;

			protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}

			string _prodUID = "";
			string _prodName = "";
			double? _productCost;
			string _ingreName = "";
			double? _ingreQty;
			double? _ingCost;

			public string Product_UID
			{
				get { return _prodUID; }
				set
				{
					if (_prodUID != value)
					{
						_prodUID = value;
						OnPropertyChanged(nameof(Product_UID));
					}
				}
			}

			public string Product_Name
			{
				get { return _prodName; }
				set
				{
					if (_prodName != value)
					{
						_prodName = value;
						OnPropertyChanged(nameof(Product_Name));
					}
				}
			}

			public double? Product_Cost
			{
				get { return _productCost; }
				set
				{
					if (_productCost != value)
					{
						_productCost = value;
						OnPropertyChanged(nameof(Product_Cost));
					}
				}
			}

			public string Ingrediants_Name
			{
				get { return _ingreName; }
				set
				{
					if (_ingreName != value)
					{
						_ingreName = value;
						OnPropertyChanged(nameof(Ingrediants_Name));
					}
				}
			}

			public double? Ingrediant_Qty
			{
				get { return _ingreQty; }
				set
				{
					if (_ingreQty != value)
					{
						_ingreQty = value;
						OnPropertyChanged(nameof(Ingrediant_Qty));
					}
				}
			}

			public double? Ingrediant_Cost
			{
				get { return _ingCost; }
				set
				{
					if (_ingCost != value)
					{
						_ingCost = value;
						OnPropertyChanged(nameof(Ingrediant_Cost));
					}
				}
			}

			public PreProductionExcel ShallowCopy()
			{
				return (PreProductionExcel)this.MemberwiseClone();
			}
		}

		/// <summary>
		/// One production entry: product id and name, date and the item's moredetails whose
		/// production part holds quantities, recipe lines, batch and location.
		/// </summary>
		public class ProductionMain : IDisposable, INotifyPropertyChanged
		{
			public string idx { get; set; } = "";
			DateTime _date = DateTime.Today;
			string _prodname = "";
			string _PrdId = "";
			string _mqtyin = "";
			ItemsModel.more_details _ProductMore = new ItemsModel.more_details();

			/// <summary>Stock rows of the loaded production; used to adjust on re-save.</summary>
			public List<StockAvailableModel> PreviousStockAvailable { get; set; } = new List<StockAvailableModel>();
			/// <summary>
			/// Set at the start of LoadProduction; while true, further calls return immediately.
			/// </summary>
			bool IsLoading = false;
			bool _isExpanded = false;
			public ProductionMain()
			{
				// Starts building the location list without a product id, so stock-based filtering
				// does not apply yet.
				ProductMore.production?.LocationList();
			}

			/// <summary>
			/// Loads a saved entry from preproduction by id, using only the first row, and prepares
			/// it for editing with the previous quantity, cost and stock as baselines.
			/// </summary>
			public async Task LoadProduction(string _idx)
			{
				if (IsLoading == true)
				{
					return;
				}
				IsLoading = true;
				try
				{
					idx = _idx;
					// The id is passed through PelbeVanDb.MEs and a null id is treated as empty.
					var query = $"SELECT p.`date`, p.`ItemIDPre`, p.`ItemNamePre`, p.`moredetails`, p.`QuantityPre` FROM preproduction p WHERE p.`id` = '{PelbeVanDb.MEs(_idx ?? "")}' ";
					await foreach (var row in PelbeVanDb.MySQLStreamAsync(query,
						r => new Preproduction
						{
							Date = r.GetDateTime("date"),
							ItemIDPre = r.GetString("ItemIDPre"),
							ItemNamePre = r.GetString("ItemNamePre"),
							Moredetails = ZendeRixHelper.TryDeserialize<PProduction.productionMore>(r.IsDBNull(r.GetOrdinal("moredetails")) ? null : r.GetString("moredetails")) ?? new PProduction.productionMore(),
							QuantityPre = r.GetString("QuantityPre")
						}))
					{
						// A null date becomes DateTime.MinValue and null texts become empty
						// strings.
						date = row.Date ?? DateTime.MinValue;
						PrdId = row.ItemIDPre ?? "";
						prodname = row.ItemNamePre ?? "";
						ProductMore.production = row.Moredetails ?? new PProduction.productionMore();
						// Rebuilds the Variant from the stored VIdx before stock keys are derived
						// from it.
						PProduction.productionMore.RestoreVariantOnProductMore(ProductMore);
						ProductMore.production.LocationId = PProduction.productionMore.NormalizeLocationId(ProductMore.production.LocationId);
						await ProductMore.production.LocationList(PrdId);
						await ProductMore.production.LoadIngredientLocations();
						// A null quantity is read as "1".
						ProductMore.production.PrdQty = ZendeRixHelper.ToDouble(row.QuantityPre ?? "1");
						ProductMore.production.HasPrePrd = ProductMore.production.prePrd.Any();
						ProductMore.production.HasByPrd = ProductMore.production.ByPrd.Any();
						if (ProductMore.production.HasPrePrd)
						{
							// Unlike OnAddProductionClicked, CalcQty is not rounded here.
							ProductMore.production.prePrd.All((x) => { x.Estqty = ProductMore.production.PrdQty * x.qty; x.CalcQty = ProductMore.production.PrdQty * x.qty; x.PrdQty = ProductMore.production.PrdQty; return true; });
						}
						if (ProductMore.production.HasByPrd)
						{
							ProductMore.production.ByPrd.All((x) => { x.Estqty = ProductMore.production.PrdQty * x.qty; x.CalcQty = ProductMore.production.PrdQty * x.qty; x.PrdQty = ProductMore.production.PrdQty; return true; });
						}
						IsEdit = true;
						// PrevPrdQty and PrevTotalBp feed CalculateAverageCostValue, which
						// subtracts them when the voucher is edited.
						ProductMore.production.PrevPrdQty = ProductMore.production.PrdQty;
						ProductMore.production.PrevTotalBp = ProductMore.production.totalBp;
						ProductMore.production.PrevAdditionalCost = ProductMore.production.AdditionalCost;
						// Records the stock this entry already caused, so a re-save can be
						// compared against it.
						ReloadToPrevStock();
						break;
					}
				}
				catch
				{
					IsLoading = false;
				}
			}

			/// <summary>
			/// Rebuilds PreviousStockAvailable as the stock effect of the loaded entry: product in,
			/// each ingredient out and each byproduct in.
			/// </summary>
			void ReloadToPrevStock()
			{
				ClearPreviousStockAvailable();
				var prdQty = ProductMore.production.PrdQty;
				AddPreviousStockAvailable(new StockAvailableModel
				{
					UID = PrdId,
					Stock_in = prdQty,
					Batch_id = ProductMore.production.BatchNo,
					Loc_id = PProduction.productionMore.ToStockLocId(ProductMore.production.LocationId),
					Variant_id = ProductMore.production.StockVariantId
				});
				// With PrdQty 4, an ingredient at 0.5 per unit records 2 out at its own location
				// and variant.
				foreach (var item in ProductMore.production.prePrd)
				{
					AddPreviousStockAvailable(new StockAvailableModel
					{
						UID = item.uid,
						Stock_out = item.qty * prdQty,
						Loc_id = PProduction.productionMore.ToStockLocId(item.LocationId),
						Variant_id = item.IngredientStockVariantId
					});
				}
				// Byproduct rows carry neither location nor variant.
				foreach (var item in ProductMore.production.ByPrd)
				{
					AddPreviousStockAvailable(new StockAvailableModel
					{
						UID = item.uid,
						Stock_in = item.qty * prdQty
					});
				}
			}

			public event PropertyChangedEventHandler PropertyChanged;

			protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}

			public DateTime date
			{
				get
				{
					return _date;
				}
				set
				{
					_date = value; OnPropertyChanged("date");
				}
			}

			public string prodname
			{
				get
				{
					return _prodname;
				}
				set
				{
					_prodname = value; OnPropertyChanged("prodname");
					OnPropertyChanged(nameof(ProductDisplayName));
				}
			}

			/// <summary>
			/// Adds the variant name and code to the product name when the production has a
			/// variant.
			/// </summary>
			[JsonIgnore]
			public string ProductDisplayName =>
				PProduction.productionMore.FormatProductDisplayName(prodname, ProductMore?.production);

			public string PrdId
			{
				get
				{
					return _PrdId;
				}
				set
				{
					if (_PrdId != value)
					{
						this._PrdId = value; OnPropertyChanged("PrdId");
						// A changed id starts SearchProductionItem for this object without
						// awaiting it; Dispose sets it to "", which starts it as well.
						OnchangedProdId(value);
					}
				}
			}

			public string mqtin
			{
				get { return _mqtyin; }
				set { _mqtyin = value; OnPropertyChanged("mqtin"); }
			}

			public ItemsModel.more_details ProductMore
			{
				get { return _ProductMore; }
				set
				{
					_ProductMore = value;
					OnPropertyChanged("ProductMore");
					OnPropertyChanged(nameof(ProductDisplayName));
				}
			}

			[JsonIgnore]
			public bool IsExpanded
			{
				get { return _isExpanded; }
				set
				{
					_isExpanded = value;
					OnPropertyChanged("IsExpanded");
				}
			}

			/// <summary>
			/// Starts from the byproduct access flag; Dispose reads it again.
			/// </summary>
			bool _byproductVis = PelbevanPref._accessLimit.stock.Byproduct;
			public bool byproductVis
			{
				get { return _byproductVis; }
				set { _byproductVis = value; OnPropertyChanged("byproductVis"); }

			}

			bool _popSearchProduct = false;
			public bool popSearchProduct
			{
				get { return _popSearchProduct; }
				set { _popSearchProduct = value; OnPropertyChanged("popSearchProduct"); }
			}

			/// <summary>
			/// One line per ingredient, or "N/A" when there are none.
			/// </summary>
			public string Ingrediants_Serialized
			{
				get
				{
					if (!ProductMore.production.prePrd.Any())
					{
						return "N/A";
					}

					return string.Join("\n", ProductMore.production.prePrd.Select(x => x.IngrediantSerialized));
				}
			}

			public bool IsEdit { get; private set; } = false;

			public async Task OnchangedProdId(string val)
			{
				await PelbeVanItemHelper.SearchProductionItem(this, val);
			}

			public void AddPreviousStockAvailable(StockAvailableModel data)
			{
				PreviousStockAvailable.Add(data.ShallowCopy());
			}

			public void ClearPreviousStockAvailable()
			{
				PreviousStockAvailable.Clear();
			}
			
			/// <summary>
			/// Adds StockDetails.TimeSpan in the unit named by DurationUnit; the codes are
			/// case-sensitive, so "MM" adds months and "mm" minutes.
			/// </summary>
			public DateTime FindExpiry(DateTime _mfgDate)
			{
				var _exp = _mfgDate;
				if (ProductMore == null || ProductMore.StockDetails == null)
				{
					return _exp;
				}
				if (ProductMore.StockDetails.DurationUnit == "yy")
				{
					return _exp.AddYears(ProductMore.StockDetails.TimeSpan);
				}
				else if (ProductMore.StockDetails.DurationUnit == "MM")
				{
					return _exp.AddMonths(ProductMore.StockDetails.TimeSpan);
				}
				else if (ProductMore.StockDetails.DurationUnit == "WW")
				{
					// Weeks are added as days: TimeSpan 2 with "WW" adds 14 days.
					return _exp.AddDays(ProductMore.StockDetails.TimeSpan * 7);
				}
				else if (ProductMore.StockDetails.DurationUnit == "dd")
				{
					return _exp.AddDays(ProductMore.StockDetails.TimeSpan);
				}
				else if (ProductMore.StockDetails.DurationUnit == "HH")
				{
					return _exp.AddHours(ProductMore.StockDetails.TimeSpan);
				}
				else if (ProductMore.StockDetails.DurationUnit == "mm")
				{
					return _exp.AddMinutes(ProductMore.StockDetails.TimeSpan);
				}
				else if (ProductMore.StockDetails.DurationUnit == "ss")
				{
					return _exp.AddSeconds(ProductMore.StockDetails.TimeSpan);
				}
				// An unknown unit, or missing StockDetails, returns the manufacturing date itself.
				return _exp;
			}

			public void DisposeDate()
			{
				ProductMore.production.mfg = null;
				ProductMore.production.exp = null;
			}
			/// <summary>
			/// Despite the name, ProductMore is deep-copied and PreviousStockAvailable is rebuilt
			/// from copies, so edits to the copy's recipe or stock rows do not reach the original.
			/// </summary>
			public ProductionMain ShallowCopy()
			{
				var copy = (ProductionMain)this.MemberwiseClone();
				copy.ProductMore = this.ProductMore.DeepCopy(true);
				copy.PreviousStockAvailable = new List<StockAvailableModel>();
				foreach (var item in PreviousStockAvailable)
				{
					copy.AddPreviousStockAvailable(item.ShallowCopy());
				}
				return copy;
			}

			/// <summary>
			/// Resets the entry to blank values and clears both dates.
			/// </summary>
			public void Dispose()
			{
				idx = "";
				PrdId = "";
				prodname = "";
				mqtin = "";
				ProductMore.Dispose();
				IsExpanded = false;
				IsEdit = false;
				date = DateTime.Today;
				popSearchProduct = false;
				byproductVis = PelbevanPref._accessLimit.stock.Byproduct;
				DisposeDate();
			}
		}

		public class ProductionMainList : IDisposable, INotifyPropertyChanged
		{
			public event PropertyChangedEventHandler PropertyChanged;

			protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}

			public ObservableCollection<ProductionMain> prodList { get; set; } = new ObservableCollection<ProductionMain>();
			public bool ShouldSerializeprodList()
			{
				return prodList.Any();
			}
			/// <summary>
			/// Totals are rounded to the currency's number of decimals.
			/// </summary>
			public double TotalCost => Math.Round(prodList.Sum(x => x.ProductMore.production.totalBp), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
			public double TotalQuantity => Math.Round(prodList.Sum(x => x.ProductMore.production.PrdQty), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
			public double TotalAdditionalCost => Math.Round(prodList.Sum(x => x.ProductMore.production.AdditionalCost), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
			/// <summary>
			/// Collapses every row, appends an expanded copy and starts loading its location lists.
			/// </summary>
			public void AddProdList(ProductionMain production)
			{
				if (prodList.Any())
				{
					prodList.All(x => { x.IsExpanded = false; return true; });
				}
				production.IsExpanded = true;
				var _production = production.ShallowCopy();
				prodList.Add(_production);
				_production.ProductMore.production.LocationList(_production.PrdId);
				_production.ProductMore.production.LoadIngredientLocations();
				OnChangeProductList();
			}

			/// <summary>
			/// Replaces the row at the index of existing with an expanded copy; when existing is no
			/// longer in the list the entry is appended instead.
			/// </summary>
			public void UpdateProdList(ProductionMain existing, ProductionMain production)
			{
				var index = prodList.IndexOf(existing);
				if (index < 0)
				{
					AddProdList(production);
					return;
				}
				if (prodList.Any())
				{
					prodList.All(x => { x.IsExpanded = false; return true; });
				}
				var _production = production.ShallowCopy();
				_production.IsExpanded = true;
				prodList[index] = _production;
				_production.ProductMore.production.LocationList(_production.PrdId);
				_production.ProductMore.production.LoadIngredientLocations();
				OnChangeProductList();
			}

			public void OnChangeProductList()
			{
				OnPropertyChanged(nameof(TotalCost));
				OnPropertyChanged(nameof(TotalQuantity));
				OnPropertyChanged(nameof(TotalAdditionalCost));
			}

			/// <summary>
			/// MemberwiseClone, so the copy shares the same prodList collection.
			/// </summary>
			public ProductionMainList ShallowCopy()
			{
				return (ProductionMainList)this.MemberwiseClone();
			}

			public void Dispose()
			{
				prodList.Clear();
			}
		}

		/// <summary>
		/// Production data of one entry, saved as JSON in preproduction rows and in the item's
		/// moredetails; it holds recipe lines, batch, dates, location, variant and post-production
		/// state.
		/// </summary>
		public class productionMore : IDisposable, INotifyPropertyChanged
		{
			ObservableCollection<PreProductionModel> _prePrd;
			public event PropertyChangedEventHandler PropertyChanged;

			protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}

			public ObservableCollection<PreProductionModel> prePrd
			{
				get => _prePrd ?? (_prePrd = new ObservableCollection<PreProductionModel>());
				set { _prePrd = value; }
			}

			/// <summary>
			/// "V1" when the data belongs to a saved voucher (ProductionId set), otherwise "V2".
			/// </summary>
			public string ProductionMode
			{
				get
				{
					if (!string.IsNullOrEmpty(ProductionId))
					{
						return "V1";
					}
					return "V2";
				}
			}
			/// <summary>
			/// The recipe and byproduct lists are left out of the JSON when empty.
			/// </summary>
			public bool ShouldSerializeprePrd()
			{
				return prePrd.Count > 0;
			}
			PreProductionModel _preprod;
			private string _productionId = string.Empty;

			[JsonIgnore]
			public PreProductionModel PreProdTemp
			{
				get
				{
					return _preprod ?? (_preprod = new PreProductionModel());
				}
				set
				{
					_preprod = value;
					OnPropertyChanged(nameof(PreProdTemp));
				}
			}
			/// <summary>
			/// Moves an ingredient into PreProdTemp for editing and takes it out of the list; plain
			/// items (neither UOM nor variant) get their cached item selected again, or an empty
			/// item when it is not cached.
			/// </summary>
			public void editprep(PreProductionModel pre)
			{
				PreProdTemp = pre.ShallowCopy();
				if (!pre.isUOM && !pre.isVariant)
				{
					PreProdTemp.SelectItemPreProd = ItemsModel._itemList.ItemList.Any(item => item.uidx == pre.uid) ? ItemsModel._itemList.ItemList.Where(item => item.uidx == pre.uid).First() : new ItemsMain();
				}
				PreProdTemp.CalcQty = PreProdTemp.qty;
				prePrd.Remove(pre);
			}

			public void removeprep(PreProductionModel pre)
			{
				prePrd.Remove(pre);
			}
			/// <summary>
			/// Adds PreProdTemp to the recipe from the amount entered for the whole run.
			/// </summary>
			public void ItemprePrdAdd()
			{
				try
				{
					if (string.IsNullOrEmpty(PreProdTemp.uid))
					{
						MessageBox2.GetService().Alert("Materials/Ingredient cannot be empty");
						return;
					}
					else if (PreProdTemp.CalcQty == 0)
					{
						MessageBox2.GetService().Alert("Materials/Ingredient quantity cannot be zero", "Quantity zero");
						return;
					}
					PreProdTemp.PrdQty = PrdQty;
					// An ingredient without its own location takes the production's location.
					if (string.IsNullOrEmpty(PreProdTemp.LocationId))
					{
						PreProdTemp.LocationId = LocationId;
					}
					PreProdTemp.LocationId = NormalizeLocationId(PreProdTemp.LocationId);
					// The per-unit quantity is the entered amount divided by PrdQty, with 1 used
					// when PrdQty is 0 or less: 5 for a run of 20 stores 0.25.
					PreProdTemp.qty = PreProdTemp.CalcQty / (PreProdTemp.PrdQty <= 0 ? 1 : PreProdTemp.PrdQty);
					var _selectedItem = ItemsModel._itemList.GetItemByUid(PreProdTemp.uid);
					if (_selectedItem != null)
					{
						// Variant ingredients are named from item and variant; others use the
						// cached item name, or keep their own when that is null.
						if (PreProdTemp.isVariant && PreProdTemp.VIdx != 0)
						{
							PreProdTemp.name = PreProductionModel.FormatIngredientName(_selectedItem.Name, PreProdTemp.VName);
						}
						else
						{
							PreProdTemp.name = _selectedItem.Name ?? PreProdTemp.name;
						}
					}
					var _preproall = PreProdTemp.ShallowCopy();
					prePrd.Add(_preproall);
					_preproall.LoadLocationList(LocationId);
					HasPrePrd = true;
					PreProdTemp.Dispose();
				}
				catch (Exception ex)
				{
					MessageBox2.GetService().ShowI(ex.Message);
				}
			}
			/// <summary>
			/// Adds ByProdTemp to the byproducts after checking production quantity, id and
			/// quantity; the first failure alerts and stops.
			/// </summary>
			public void ItemByPrdAdd()
			{
				try
				{

					if (ByProdTemp.PrdQty == 0)
					{
						MessageBox2.GetService().Alert("Production quantity cannot be zero");
						return;
					}
					else if (ByProdTemp.uid == "")
					{
						MessageBox2.GetService().Alert("Byproduct cannot be empty");
						return;
					}
					else if (ByProdTemp.qty == 0)
					{
						MessageBox2.GetService().Alert("Byproduct quantity cannot be zero", "Quantity zero");
						return;
					}
					ByProdTemp.PrdQty = PrdQty;
					ByPrd.Add(ByProdTemp.ShallowCopy());
					ByProdTemp.Dispose();
					HasByPrd = true;
				}
				catch (Exception ex)
				{
					MessageBox2.GetService().ShowI(ex.Message);
				}
			}

			bool _hasPrePrd;
			[JsonIgnore]
			public bool HasPrePrd
			{
				get
				{
					return _hasPrePrd;
				}
				set
				{
					if (_hasPrePrd == value)
					{
						return;
					}
					_hasPrePrd = value;
					OnPropertyChanged(nameof(HasPrePrd));
				}
			}
			public ObservableCollection<PreProductionModel> ByPrd { get; set; } = new ObservableCollection<PreProductionModel>();
			public bool ShouldSerializeByPrd()
			{
				return ByPrd.Count > 0;
			}

			/// <summary>
			/// Moves a byproduct into ByProdTemp for editing, sets CalcQty from its per-unit qty
			/// and takes it out of the list.
			/// </summary>
			public void EditByPrd(PreProductionModel Byprod)
			{
				ByProdTemp = Byprod.ShallowCopy();
				ByProdTemp.CalcQty = ByProdTemp.qty;
				ByPrd.Remove(Byprod);
				OnPropertyChanged(nameof(ByProdTemp));
				OnPropertyChanged(nameof(ByPrd));
			}

			public void DeleteByPrd(PreProductionModel Byprod)
			{
				ByPrd.Remove(Byprod);
				OnPropertyChanged(nameof(ByPrd));
			}
			public string ProductionId
			{
				get
				{
					return _productionId;
				}
				set
				{
					if (_productionId == value)
					{
						return;
					}
					_productionId = value;
					OnPropertyChanged(nameof(ProductionId));
				}
			}

			PreProductionModel _byProd;

			[JsonIgnore]
			public PreProductionModel ByProdTemp
			{
				get
				{
					return _byProd ?? (_byProd = new PreProductionModel());
				}
				set
				{
					if (_byProd == value)
					{
						return;
					}
					_byProd = value;
					OnPropertyChanged(nameof(ByProdTemp));
				}
			}

			bool _hasByPrd;

			[JsonIgnore]
			public bool HasByPrd
			{
				get
				{
					return _hasByPrd;
				}
				set
				{
					if (_hasByPrd == value)
					{
						return;
					}
					_hasByPrd = value;
					OnPropertyChanged(nameof(HasByPrd));
				}
			}

			string _idx = "";

			[DefaultValue("")]
			public string idx
			{
				get
				{
					return _idx;
				}
				set
				{
					_idx = value;
					OnPropertyChanged("idx");
				}
			}

			string _Remark = "";

			[DefaultValue("")]
			public string Remark
			{
				get
				{
					return _Remark;
				}
				set
				{
					_Remark = value; OnPropertyChanged("Remark");
				}
			}

			int _Sticker = 0;
			[DefaultValue(0)]
			public int Sticker
			{
				get
				{
					return _Sticker;
				}
				set
				{
					if (_Sticker == value)
					{
						return;
					}
					_Sticker = value;
					OnPropertyChanged("Sticker");
				}
			}

			/// <summary>
			/// Starts true, so JSON without this property reads as posted.
			/// </summary>
			bool _stockPosted = true;

			/// <summary>False when stock is held until Post Production is completed.</summary>
			[DefaultValue(true)]
			public bool StockPosted
			{
				get
				{
					return _stockPosted;
				}
				set
				{
					if (_stockPosted == value)
					{
						return;
					}
					_stockPosted = value;
					OnPropertyChanged(nameof(StockPosted));
				}
			}

			/// <summary>
			/// Written to JSON only when false, that is when stock is being held.
			/// </summary>
			public bool ShouldSerializeStockPosted()
			{
				return !StockPosted;
			}

			bool _pendingPostProduction;

			[DefaultValue(false)]
			public bool PendingPostProduction
			{
				get => _pendingPostProduction;
				set
				{
					if (_pendingPostProduction == value)
					{
						return;
					}
					_pendingPostProduction = value;
					OnPropertyChanged(nameof(PendingPostProduction));
				}
			}

			/// <summary>
			/// Written only when true.
			/// </summary>
			public bool ShouldSerializePendingPostProduction() => PendingPostProduction;

			/// <summary>
			/// Null is stored as an empty string; the value is written only when not empty.
			/// </summary>
			string _qualityCheckStatus = string.Empty;

			[DefaultValue("")]
			public string QualityCheckStatus
			{
				get => _qualityCheckStatus;
				set
				{
					if (_qualityCheckStatus == value)
					{
						return;
					}
					_qualityCheckStatus = value ?? string.Empty;
					OnPropertyChanged(nameof(QualityCheckStatus));
				}
			}

			public bool ShouldSerializeQualityCheckStatus() => !string.IsNullOrEmpty(QualityCheckStatus);

			/// <summary>
			/// Used for byproducts when above 0; 0 means the quantity is derived from the recipe.
			/// </summary>
			double _approvedQty;

			[DefaultValue(0d)]
			public double ApprovedQty
			{
				get => _approvedQty;
				set
				{
					if (_approvedQty == value)
					{
						return;
					}
					_approvedQty = value;
					OnPropertyChanged(nameof(ApprovedQty));
				}
			}

			public bool ShouldSerializeApprovedQty() => ApprovedQty > 0;

			string _postProductionReason = string.Empty;

			[DefaultValue("")]
			public string PostProductionReason
			{
				get => _postProductionReason;
				set
				{
					if (_postProductionReason == value)
					{
						return;
					}
					_postProductionReason = value ?? string.Empty;
					OnPropertyChanged(nameof(PostProductionReason));
				}
			}

			public bool ShouldSerializePostProductionReason() => !string.IsNullOrEmpty(PostProductionReason);

			/// <summary>
			/// Pieces counted in tiny packs; when above 0 it replaces PrdQty as the stock-in of the
			/// finished product.
			/// </summary>
			double _tinyPackCount;

			[DefaultValue(0d)]
			public double TinyPackCount
			{
				get => _tinyPackCount;
				set
				{
					if (_tinyPackCount == value)
					{
						return;
					}
					_tinyPackCount = value;
					OnPropertyChanged(nameof(TinyPackCount));
				}
			}

			public bool ShouldSerializeTinyPackCount() => TinyPackCount > 0;

			List<PostProductionPackModel> _tinyPacks;

			/// <summary>
			/// Created on first read, and a null assignment becomes an empty list, so readers never
			/// get null.
			/// </summary>
			public List<PostProductionPackModel> TinyPacks
			{
				get => _tinyPacks ?? (_tinyPacks = new List<PostProductionPackModel>());
				set
				{
					_tinyPacks = value ?? new List<PostProductionPackModel>();
					OnPropertyChanged(nameof(TinyPacks));
				}
			}

			public bool ShouldSerializeTinyPacks() => TinyPacks != null && TinyPacks.Count > 0;

			bool _ingredientsPosted;

			[DefaultValue(false)]
			public bool IngredientsPosted
			{
				get => _ingredientsPosted;
				set
				{
					if (_ingredientsPosted == value)
					{
						return;
					}
					_ingredientsPosted = value;
					OnPropertyChanged(nameof(IngredientsPosted));
				}
			}

			public bool ShouldSerializeIngredientsPosted() => IngredientsPosted;

			/// <summary>
			/// Part of totalBp, so the expense share raises the production's cost.
			/// </summary>
			double _additionalCost;

			public double AdditionalCost
			{
				get
				{
					return _additionalCost;
				}
				set
				{
					if (_additionalCost == value)
					{
						return;
					}
					_additionalCost = value;
					OnPropertyChanged(nameof(AdditionalCost));
				}
			}

			double _totalWithAdditional;

			public double TotalWithAdditional
			{
				get
				{
					return _totalWithAdditional;
				}
				set
				{
					if (_totalWithAdditional == value)
					{
						return;
					}
					_totalWithAdditional = value;
					OnPropertyChanged(nameof(TotalWithAdditional));
				}
			}

			/// <summary>
			/// Set by CalculateAverageCostValue and written as the item's cost by
			/// UpdateItemDetails.
			/// </summary>
			double _averageCostValue;
			public double AverageCostValue
			{
				get
				{
					return _averageCostValue;
				}
				set
				{
					if (_averageCostValue == value)
					{
						return;
					}
					_averageCostValue = value;
					OnPropertyChanged(nameof(AverageCostValue));
				}
			}

			/// <summary>
			/// Item cost before UpdateItemDetails replaced it.
			/// </summary>
			double _averageOldCostValue;
			public double AverageOldCostValue
			{
				get
				{
					return _averageOldCostValue;
				}
				set
				{
					if (_averageOldCostValue == value)
					{
						return;
					}
					_averageOldCostValue = value;
					OnPropertyChanged(nameof(AverageOldCostValue));
				}
			}

			double _additionalPercent;
			[JsonIgnore]
			public double AdditionalPercent
			{
				get
				{
					return _additionalPercent;
				}
				set
				{
					if (_additionalPercent == value)
					{
						return;
					}
					_additionalPercent = value;
					OnPropertyChanged(nameof(AdditionalPercent));
				}
			}

			/// <summary>
			/// Baselines of the loaded entry used by CalculateAverageCostValue; not written to
			/// JSON.
			/// </summary>
			[JsonIgnore]
			public double PrevPrdQty { get; set; }
			[JsonIgnore]
			public double PrevTotalBp { get; set; }
			[JsonIgnore]
			public double PrevAdditionalCost { get; set; }

			/// <summary>
			/// SQL form of ToStockLocId with {0} as the column: empty stays empty, "LC_7" and "LC7"
			/// become "LC_7" and "7" becomes "LC_7"; the prefix is only removed when digits follow.
			/// </summary>
			public const string PrePrdLocIdSql =
				@"IF(COALESCE({0},'') = '', '', CONCAT('LC_', CASE WHEN {0} REGEXP '^LC_[0-9]+$' THEN SUBSTRING({0}, 4) WHEN {0} REGEXP '^LC[0-9]+$' THEN SUBSTRING({0}, 3) ELSE {0} END))";

			/// <summary>
			/// SQL form of NormalizeLocationId returning the bare id, for joins on location tables.
			/// </summary>
			public const string PrePrdLocationJoinIdSql =
				@"CASE WHEN COALESCE({0},'') = '' THEN '' WHEN {0} REGEXP '^LC_[0-9]+$' THEN SUBSTRING({0}, 4) WHEN {0} REGEXP '^LC[0-9]+$' THEN SUBSTRING({0}, 3) ELSE {0} END";

			/// <summary>
			/// Picks {0} when not empty, otherwise {1} unless that is '' or '0': ('3','5') gives
			/// '3', ('','5') gives '5', ('','0') gives ''.
			/// </summary>
			public const string ProductionVariantIdSql =
				@"IF(COALESCE(NULLIF({0},''), IF(COALESCE({1},'0') IN ('','0'), '', {1})) = '', '', COALESCE(NULLIF({0},''), {1}))";

			/// <summary>
			/// Sum of the lines' TotalBp plus the expense share; totalSp has no such share.
			/// </summary>
			[DefaultValue(0d)]
			public double totalBp
			{
				get
				{
					return prePrd.Sum(x => x.TotalBp) + AdditionalCost;
				}
			}

			[DefaultValue(0d)]
			public double totalSp
			{
				get
				{
					return prePrd.Sum(x => x.TotalSp);
				}
			}
			[JsonIgnore]
			public double EstTotalBp
			{
				get
				{
					return prePrd.Sum(x => x.EstTotalBp) + AdditionalCost;
				}
			}

			List<PreProductionModel> _preprolist = new List<PreProductionModel>();

			[JsonIgnore]
			public List<PreProductionModel> preprolist
			{
				get
				{
					return _preprolist;
				}
				set
				{
					_preprolist = value;
					OnPropertyChanged(nameof(preprolist));
				}
			}

			string _LocationId = "";

			[DefaultValue("")]
			public string LocationId
			{
				get
				{
					return _LocationId;
				}
				set
				{
					if (_LocationId == value)
					{
						return;
					}
					_LocationId = value;
					OnPropertyChanged(nameof(LocationId));
					OnPropertyChanged(nameof(SelectedLocationDisplay));
				}
			}

			[JsonIgnore]
			public IList<ItemsModel.LocationModel> locations { get; set; }

			/// <summary>Persisted value may be LC_{id}; UI uses {id}.</summary>
			public static string NormalizeLocationId(string locId)
			{
				// Blank input gives "", "LC_12" gives "12" and "lc5" gives "5"; the bare "LC"
				// stays as it is because the second prefix check needs more than two characters.
				if (string.IsNullOrWhiteSpace(locId))
				{
					return string.Empty;
				}
				locId = locId.Trim();
				if (locId.StartsWith("LC_", StringComparison.OrdinalIgnoreCase))
				{
					return locId.Substring(3);
				}
				if (locId.StartsWith("LC", StringComparison.OrdinalIgnoreCase) && locId.Length > 2)
				{
					return locId.Substring(2);
				}
				return locId;
			}

			/// <summary>
			/// Stored form of a location: "12" becomes "LC_12", "LC_12" stays "LC_12", and blank
			/// stays "".
			/// </summary>
			public static string ToStockLocId(string locationId)
			{
				var normalized = NormalizeLocationId(locationId);
				return string.IsNullOrEmpty(normalized) ? string.Empty : "LC_" + normalized;
			}

			/// <summary>
			/// Builds the choices for the production location from the ProductionLocation rule:
			/// "Hide" or no rule gives none, "ShowAll" all active locations, and "StockLocations"
			/// with a product only the locations holding its stock.
			/// </summary>
			public static async Task<IList<ItemsModel.LocationModel>> BuildLocationListAsync(string productUid)
			{
				var production = PelbevanPref._orgRules?.ProductionLocation ?? "Hide";
				if (production == "Hide")
				{
					return new List<ItemsModel.LocationModel>();
				}
				await ItemsModel._locationList.LocationList();
				// A "Main Stock" entry with an empty id comes first when main stock is shown.
				var source = ItemsModel.LocationListModel.ShowsMainStock
					? new List<ItemsModel.LocationModel>
					{
						new ItemsModel.LocationModel { Id = string.Empty, Location = "Main Stock" }
					}
					: new List<ItemsModel.LocationModel>();
				if (production == "ShowAll")
				{
					source.AddRange(ItemsModel._locationList.ActiveLocations);
				}
				else if (production == "StockLocations" && !string.IsNullOrEmpty(productUid))
				{
					// Stock is summed per location from stock_available for the product.
					var _stocks = await PelbeVanDb.MySQLSelectTAsync(
						"SELECT `loc_id`, SUM(`stock_actual`) AS `stock` FROM `stock_available` WHERE `uid` = '" +
						PelbeVanDb.MEs(productUid) + "' GROUP BY `loc_id`",
						r => new { LocId = r.GetString("loc_id"), Stock = ZendeRixHelper.ToDouble(r["stock"]?.ToString() ?? "0") });
					var mainStock = _stocks.FirstOrDefault(s => string.IsNullOrEmpty(s.LocId) || s.LocId.Equals("main", StringComparison.OrdinalIgnoreCase));
					// Main stock quantity is the row with an empty or "main" location, else the
					// total: rows "" 4 and "LC_2" 6 give 4, a single row "LC_2" 6 gives 6.
					var mainQty = mainStock == null ? _stocks.Sum(x => x.Stock) : mainStock.Stock;
					if (source.Count > 0)
					{
						source[0].Qty = mainQty;
					}
					// Only locations with stock above 0 are kept, compared as bare ids without
					// case, and each copy carries its own quantity.
					var withStock = _stocks
						.Where(s => s.Stock > 0 && !string.IsNullOrEmpty(s.LocId))
						.Select(s => NormalizeLocationId(s.LocId))
						.ToHashSet(StringComparer.OrdinalIgnoreCase);
					foreach (var loc in ItemsModel._locationList.ActiveLocations)
					{
						var normalizedId = NormalizeLocationId(loc.Id);
						if (withStock.Contains(normalizedId) || withStock.Contains(NormalizeLocationId(loc.LocId)))
						{
							var item = loc.ShallowCopy();
							item.Qty = _stocks.FirstOrDefault(s =>
								NormalizeLocationId(s.LocId) == normalizedId)?.Stock ?? 0;
							source.Add(item);
						}
					}
				}
				else
				{
					// Any other rule value, or StockLocations without a product, lists all active
					// locations.
					source.AddRange(ItemsModel._locationList.ActiveLocations);
				}
				return source;
			}

			/// <summary>
			/// Finds the saved location in the list by bare id; when none matches and main stock is
			/// hidden it falls back to the branch's item location, then to the first entry.
			/// </summary>
			public static string ResolveLocationId(IList<ItemsModel.LocationModel> locations, string savedLocationId)
			{
				var normalized = NormalizeLocationId(savedLocationId);
				if (locations == null || !locations.Any())
				{
					return string.Empty;
				}
				var match = locations.FirstOrDefault(l =>
					l.Id == normalized || NormalizeLocationId(l.Id) == normalized);
				if (match == null && !ItemsModel.LocationListModel.ShowsMainStock)
				{
					match = locations.FirstOrDefault(l => l.Id == PelbeVanBranchScope.ItemLocationId)
						?? locations.FirstOrDefault();
				}
				// An empty list, or no match while main stock is shown, gives "", which
				// SelectedLocationDisplay shows as "Main Stock".
				return match?.Id ?? string.Empty;
			}

			/// <summary>
			/// Ingredients without a location take the production's; each ingredient's list is then
			/// loaded with the production location.
			/// </summary>
			public async Task LoadIngredientLocations()
			{
				foreach (var _item in prePrd)
				{
					_item.LocationId = NormalizeLocationId(string.IsNullOrEmpty(_item.LocationId) ? LocationId : _item.LocationId);
					await _item.LoadLocationList(LocationId);
				}
			}

			/// <summary>
			/// Rebuilds the location choices and resolves LocationId against them, then refreshes
			/// ingredient locations.
			/// </summary>
			public async Task LocationList(string productUid = null)
			{
				var production = PelbevanPref._orgRules?.ProductionLocation ?? "Hide";
				var savedLocationId = NormalizeLocationId(LocationId);
				if (production == "Hide")
				{
					// In "Hide" mode the branch location is enforced only when the branch requires
					// it and nothing was saved.
					if (PelbeVanBranchScope.ForcesItemLocation && string.IsNullOrEmpty(savedLocationId))
					{
						LocationId = PelbeVanBranchScope.ItemLocationId;
					}
					locations = new List<ItemsModel.LocationModel>();
					OnPropertyChanged(nameof(locations));
					OnPropertyChanged(nameof(LocationListVisible));
					OnPropertyChanged(nameof(SelectedLocationDisplay));
					await LoadIngredientLocations();
					return;
				}
				locations = await BuildLocationListAsync(productUid);
				OnPropertyChanged(nameof(locations));
				OnPropertyChanged(nameof(LocationListVisible));
				// The saved id is resolved only after the new list exists, so a location missing
				// from the list is replaced by the fallback.
				LocationId = ResolveLocationId(locations, savedLocationId);
				OnPropertyChanged(nameof(SelectedLocationDisplay));
				await LoadIngredientLocations();
			}

			[JsonIgnore]
			public string SelectedLocationDisplay =>
				locations?.FirstOrDefault(l => l.Id == LocationId)?.Location ?? "Main Stock";

			[JsonIgnore]
			public bool LocationListVisible =>
				(PelbevanPref._orgRules?.ProductionLocation ?? "Hide") != "Hide" && locations != null && locations.Any();

			/// <summary>
			/// Raises change notices for the totals and flags that are computed from other values.
			/// </summary>
			public void InputChange()
			{
				OnPropertyChanged("totalBp");
				OnPropertyChanged("HasPrePrd");
				OnPropertyChanged("totalSp");
				OnPropertyChanged("AdditionalCost");
				OnPropertyChanged("AdditionalPercent");
			}
			double _prdQty = 1;
			double _cost;

			[JsonIgnore]
			public double PrdQty
			{
				get { return _prdQty; }
				set
				{
					if (_prdQty == value)
					{
						return;
					}
					_prdQty = value; OnPropertyChanged("PrdQty");
					// The text is rewritten only when it does not already parse to the new value,
					// so "2.50" typed by the user stays as typed while PrdQty becomes 2.5.
					if (!double.TryParse(_prdQtyString, out var _parsedQty) || Math.Abs(_parsedQty - value) > 1e-9)
					{
						_prdQtyString = value.ToString();
						OnPropertyChanged(nameof(PrdQtyString));
					}
				}
			}

			string _prdQtyString = "1";
			[JsonIgnore]
			public string PrdQtyString
			{
				get { return _prdQtyString; }
				set
				{
					if (_prdQtyString == value)
					{
						return;
					}
					_prdQtyString = value; OnPropertyChanged("PrdQtyString");
					// Text that does not parse leaves PrdQty unchanged.
					if (double.TryParse(value, out var _prdQty))
					{
						PrdQty = _prdQty;
					}
				}
			}

			[JsonIgnore]
			public double cost
			{
				get { return _cost; }
				set { _cost = value; OnPropertyChanged("cost"); }
			}

			DateTime? _mfg;

			[DefaultValue(null)]
			public DateTime? mfg
			{
				get
				{
					return _mfg ?? (_mfg = null);
				}
				set
				{
					if (_mfg == value)
					{
						return;
					}
					_mfg = value;
					OnPropertyChanged("mfg");
				}
			}

			DateTime? _exp;

			[DefaultValue(null)]
			public DateTime? exp
			{
				get
				{
					return _exp ?? (_exp = null);
				}
				set
				{
					if (_exp == value)
					{
						return;
					}
					_exp = value;
					OnPropertyChanged("exp");
				}
			}

			string _BatchNo = "";

			[DefaultValue("")]
			public string BatchNo
			{
				get { return _BatchNo; }
				set
				{
					if (_BatchNo == value)
					{
						return;
					}
					_BatchNo = value;
					OnPropertyChanged("BatchNo");
				}
			}

			string _BatchId = string.Empty;

			[DefaultValue("")]
			public string BatchId
			{
				get { return _BatchId; }
				set
				{
					if (_BatchId == value)
					{
						return;
					}
					_BatchId = value;
					OnPropertyChanged("BatchId");
				}
			}

			/// <summary>
			/// Raises a change notice on every set, even when the value is the same.
			/// </summary>
			bool _HasBatch;
			public bool HasBatch
			{
				get { return _HasBatch; }
				set
				{
					_HasBatch = value;
					OnPropertyChanged("HasBatch");
				}
			}

			int _vIdx;

			[DefaultValue(0)]
			public int VIdx
			{
				get
				{
					return _vIdx;
				}
				set
				{
					if (_vIdx == value)
					{
						return;
					}
					_vIdx = value;
					OnPropertyChanged(nameof(VIdx));
				}
			}

			string _vName = string.Empty;

			[DefaultValue("")]
			public string VName
			{
				get => _vName;
				set
				{
					if (_vName == value)
					{
						return;
					}
					_vName = value ?? string.Empty;
					OnPropertyChanged(nameof(VName));
				}
			}

			string _vCode = string.Empty;

			[DefaultValue("")]
			public string VCode
			{
				get => _vCode;
				set
				{
					if (_vCode == value)
					{
						return;
					}
					_vCode = value ?? string.Empty;
					OnPropertyChanged(nameof(VCode));
				}
			}

			string _stockVariantId = string.Empty;

			/// <summary>
			/// VIdx 0 gives "", any other index its number as text.
			/// </summary>
			public static string ToStockVariantId(int vIdx, string vCode = null)
			{
				if (vIdx == 0)
				{
					return string.Empty;
				}
				return vIdx.ToString();
			}

			[DefaultValue("")]
			public string StockVariantId
			{
				get
				{
					// An empty stored id falls back to one derived from VIdx.
					if (string.IsNullOrEmpty(_stockVariantId))
					{
						return ToStockVariantId(VIdx);
					}
					return _stockVariantId;
				}
				set
				{
					if (_stockVariantId == value)
					{
						return;
					}
					_stockVariantId = value ?? string.Empty;
					OnPropertyChanged(nameof(StockVariantId));
				}
			}

			public void SyncStockVariantId()
			{
				_stockVariantId = ToStockVariantId(VIdx);
				OnPropertyChanged(nameof(StockVariantId));
			}

			/// <summary>
			/// Example: "Cake" with VName "Large" and VCode "L" gives "Cake Large : L"; a blank
			/// base name gives "".
			/// </summary>
			public static string FormatProductDisplayName(string baseName, PProduction.productionMore production)
			{
				if (string.IsNullOrWhiteSpace(baseName))
				{
					return string.Empty;
				}
				if (production != null && production.VIdx != 0 && !string.IsNullOrWhiteSpace(production.VName))
				{
					return baseName + " " + production.VName + " : " + production.VCode;
				}
				return baseName;
			}

			/// <summary>Copies sell/grn variant from item moredetails so stock_available keys match sales.</summary>
			public static void ApplyVariantFromProductMore(ItemsModel.more_details productMore)
			{
				// With no variant, or VIdx 0, the variant fields are cleared; SyncStockVariantId
				// then rebuilds the stock id from VIdx so an older id is not kept.
				if (productMore?.production == null)
				{
					return;
				}
				var v = productMore.Variant;
				if (v != null && v.VIdx != 0)
				{
					productMore.production.VIdx = v.VIdx;
					productMore.production.VName = v.VName ?? string.Empty;
					productMore.production.VCode = v.VCode ?? string.Empty;
				}
				else
				{
					productMore.production.VIdx = 0;
					productMore.production.VName = string.Empty;
					productMore.production.VCode = string.Empty;
				}
				productMore.production.SyncStockVariantId();
			}

			/// <summary>Repopulates Variant on load when production.VIdx was saved without full variant JSON.</summary>
			public static void RestoreVariantOnProductMore(ItemsModel.more_details productMore)
			{
				// Nothing happens when there is no production or no stored variant index;
				// otherwise the item is marked as a variant and its Variant is created if needed
				// and filled from the production.
				if (productMore?.production == null || productMore.production.VIdx == 0)
				{
					return;
				}
				productMore.isVariant = true;
				productMore.Variant ??= new ItemMoreVariant();
				productMore.Variant.VIdx = productMore.production.VIdx;
				productMore.Variant.VName = productMore.production.VName ?? string.Empty;
				productMore.Variant.VCode = productMore.production.VCode ?? string.Empty;
				productMore.production.SyncStockVariantId();
			}

			String _qtyin = "";

			[DefaultValue("")]
			public string qtyin
			{
				get
				{
					return _qtyin;
				}
				set
				{
					if (_qtyin == value)
					{
						return;
					}
					_qtyin = value;
					OnPropertyChanged(nameof(qtyin));
				}
			}


			[DefaultValue("")]
			public string agentid { get; set; } = "";
			[DefaultValue("")]
			public string Description { get; set; } = "";
			[DefaultValue("")]
			public string Costcentretxts { get; set; } = "";
			[DefaultValue("")]
			public string Time { get; set; } = "";

			/// <summary>
			/// The recipe and byproduct lists are new collections of copied lines; every other
			/// member, such as TinyPacks, PreProdTemp and locations, is shared with the original
			/// through MemberwiseClone.
			/// </summary>
			public productionMore ShallowCopy()
			{
				var copy = (productionMore)this.MemberwiseClone();
				copy.prePrd = new ObservableCollection<PreProductionModel>();
				foreach(var item in this.prePrd)
				{
					copy.prePrd.Add(item.ShallowCopy());
				}
				copy.ByPrd = new ObservableCollection<PreProductionModel>();
				foreach (var item in this.ByPrd)
				{
					copy.ByPrd.Add(item.ShallowCopy());
				}
				return copy;
			}
			/// <summary>
			/// Resets the entry to defaults: quantity 1, no lines, batch or dates, stock posted and
			/// no variant; Time becomes the current clock time, and InputChange refreshes the
			/// computed totals.
			/// </summary>
			public void Dispose()
			{
				idx = "";
				qtyin = "";
				PrdQty = 1;
				prePrd.Clear();
				ByPrd.Clear();
				ByProdTemp.Dispose();
				PreProdTemp.Dispose();
				BatchNo = "";
				AdditionalCost = 0;
				BatchId = string.Empty;
				mfg = null;
				exp = null;
				Time = DateTime.Now.ToString("HH:mm:ss");
				qtyin = "";
				Remark = "";
				Sticker = 0;
				StockPosted = true;
				PendingPostProduction = false;
				QualityCheckStatus = string.Empty;
				TinyPackCount = 0;
				TinyPacks?.Clear();
				HasBatch = false;
				VIdx = 0;
				VName = string.Empty;
				VCode = string.Empty;
				_stockVariantId = string.Empty;
				InputChange();
			}
		}

		/// <summary>
		/// Flat print row of one product with one ingredient line.
		/// </summary>
		public class ProductionPrintModel
		{
			public string Id { get; set; } = "";
			public string Date { get; set; } = "";
			public string Product_Id { get; set; } = "";
			public string Product_Name { get; set; } = "";
			public string Qtyin { get; set; } = "";
			public double Product_Qty { get; set; } = 0;
			public double Total_BuyingPrice { get; set; }
			public string Ingre_ItemName { get; set; } = "";
			public double Ingre_ItemQty { get; set; }
			public double Ingre_ItemBuying { get; set; }

			public ProductionPrintModel ShallowCopy()
			{
				return (ProductionPrintModel)this.MemberwiseClone();
			}

		}

		/// <summary>
		/// Bindable holder of a list of recipe lines.
		/// </summary>
		public class PreProductionList : INotifyPropertyChanged
		{

			public event PropertyChangedEventHandler PropertyChanged;

			protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}


			ObservableCollection<PreProductionModel> _ppn = new ObservableCollection<PreProductionModel>();
			public ObservableCollection<PreProductionModel> ppn
			{
				get { return _ppn; }
				set
				{
					_ppn = value; OnPropertyChanged("ppn");
				}
			}

			public PreProductionList ShallowCopy()
			{
				return (PreProductionList)this.MemberwiseClone();
			}
		}

		/// <summary>
		/// One ingredient link of a product: product id, ingredient id and quantity, with the
		/// selected item kept in step with ing_id.
		/// </summary>
		public class ProductionModel : IDisposable, INotifyPropertyChanged
		{


			public event PropertyChangedEventHandler PropertyChanged;

			protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}

			string _prd_id = "";

			[DefaultValue("")]
			public string PrdId
			{
				get
				{
					return _prd_id;
				}
				set
				{
					if (_prd_id == value)
					{
						return;
					}
					_prd_id = value;
					OnPropertyChanged(nameof(PrdId));
				}
			}
			bool _isLoadingItem = false;

			string _ing_id = "";

			[DefaultValue("")]
			public string ing_id
			{
				get
				{
					return _ing_id;
				}
				set
				{
					if (_ing_id == value)
					{
						return;
					}
					_ing_id = value;
					OnPropertyChanged(nameof(ing_id));

					if (_isLoadingItem)
					{
						IngrediantsUID();
					}
				}
			}

			/// <summary>
			/// Selects the first cached item whose UID equals ing_id ignoring case; it runs from
			/// the ing_id setter only while _isLoadingItem is true.
			/// </summary>
			public void IngrediantsUID()
			{
				if (string.IsNullOrEmpty(ing_id))
				{
					return;
				}
				if (ItemsModel._itemList?.ItemList == null)
				{
					return;
				}
				var _items = ItemsModel._itemList.ItemList
					.Where(item => !string.IsNullOrEmpty(item.UID) &&
						item.UID.ToLower() == ing_id.ToLower()).ToList();

				if (_items.Any())
				{
					var _itemFirst = _items.FirstOrDefault();
					if (_itemFirst != null)
					{
						SelectedItem = _itemFirst;
					}
				}

			}

			ItemsMain _SelectedItem;

			public ItemsMain SelectedItem
			{
				get
				{
					return _SelectedItem;
				}
				set
				{
					if (_SelectedItem == value)
					{
						return;
					}
					_SelectedItem = value;
					OnPropertyChanged(nameof(SelectedItem));
					// Clearing ing_id first makes the next assignment a change, so ing_id always
					// raises a change notice after a new selection.
					ing_id = "";
					ing_id = _SelectedItem?.UID?.ToString();
				}
			}

			double _ing_qty = 0;

			[DefaultValue("")]
			public double ing_qty
			{
				get
				{
					return _ing_qty;
				}
				set
				{
					if (_ing_qty == value)
					{
						return;
					}
					_ing_qty = value;
					OnPropertyChanged(nameof(ing_qty));
				}
			}

			public ProductionModel ShallowCopy()
			{
				return (ProductionModel)this.MemberwiseClone();
			}

			/// <summary>
			/// Clears the ids, quantity and selection.
			/// </summary>
			public void Dispose()
			{
				PrdId = "";
				ing_id = "";
				ing_qty = 0;
				SelectedItem = null;
			}
		}
	}
}
