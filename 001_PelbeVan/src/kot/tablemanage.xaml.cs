/*
 * Edits the floor and table layout kept in settings/Tables.json. LoadTable reads the file into
 * _flrs, rebuilds the floor buttons and the floor combo, and draws one UCTableBtn for each table
 * of the selected floor. _tbls is an entry of _flrs.Data, so changes made through it reach the
 * object that saveAsync serializes. Static UCTableBtn events load a table into the _tmptbl edit
 * buffer, save it back or delete it, and each save is followed by saveAsync and then LoadTable.
 * _ttablbtn is the control that mouse drags and arrow keys move. Floor and table deletes go to the
 * MySQL database rather than to the file.
 */
using ICSharpCode.SharpZipLib.Zip;
using MaterialDesignThemes.Wpf;
using MySqlConnector;
using Newtonsoft.Json;
using PelbeVan.cs;
using PelbeVan.UI.MainWindow;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using System.Media;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace PelbeVan.kot
{
    public partial class TableManage : Window
    {
        /// <summary>
        /// Grab offset subtracted from the cursor position while dragging. When it is (0,0), the
        /// table's top-left corner follows the cursor. Cancel resets it.
        /// </summary>
        private Point relativePoint = new Point(0, 0);
        /// <summary>
        /// Every floor together with its tables. saveAsync writes this object to the file.
        /// </summary>
        OrderFloorList _flrs = new OrderFloorList();
        /// <summary>
        /// Tables of the selected floor, taken from _flrs.Data by LoadTable or SelectFloor. Because
        /// it is the same object, edits to its Data also change _flrs.
        /// </summary>
        OrderTableList _tbls = new OrderTableList();
        /// <summary>
        /// Edit buffer bound to the bottom grid. It reaches the stored tables only as shallow
        /// copies.
        /// </summary>
        OrderTable _tmptbl = new OrderTable();
        /// <summary>
        /// Target of drag and key moves. editx and tblDeletex set it to the clicked table.
        /// </summary>
        UCTableBtn _ttablbtn = new UCTableBtn();
        public TableManage()
        {
            InitializeComponent();
            UCFloorButton.SelectFloor += SelectFloor;
        }
        string selectedFloor = "";
        /// <summary>
        /// The sender's DataContext is one floor's OrderTableList. Keeping its name in
        /// selectedFloor lets LoadTable redraw that floor after it reloads.
        /// </summary>
        private void SelectFloor(object sender, EventArgs e)
        {
            _tbls = (sender as Button).DataContext as OrderTableList;
            grdMain.DataContext = _tbls;
            selectedFloor = _tbls.floor;
            LoadTable();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // LoadTable is async void, so the DataContext assignments below run as soon as it
            // reaches its first await on the file read.
            LoadTable();
            grdFloors.DataContext = _flrs;
            grdMain.DataContext = _tbls;
            grdBottom.DataContext = _tmptbl;
            // These are static events, so the handlers are removed again when the window closes.
            UCTableBtn.tbladdx += editx;
            UCTableBtn.tblSavex += tblSavex;
            UCTableBtn.tblDeletex += tblDeletex;
        }
        protected override void OnClosed(EventArgs e)
        {
            UCTableBtn.tbladdx -= editx;
            UCTableBtn.tblSavex -= tblSavex;
            UCTableBtn.tblDeletex -= tblDeletex;
            UCFloorButton.SelectFloor -= SelectFloor;
            base.OnClosed(e);
        }
        /// <summary>
        /// Removes the entry whose TableID matches the clicked control's OrderTable, writes the
        /// file, then redraws. Any exception is shown in a message box.
        /// </summary>
        async void tblDeletex(object sender, EventArgs e)
        {
            try
            {
                _ttablbtn = sender as UCTableBtn;
                _tbls.Data.Remove(_tbls.Data.Where(x => x.TableID == ((sender as UCTableBtn).DataContext as OrderTable).TableID).FirstOrDefault());
                await saveAsync();
                LoadTable();
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "", 2);
            }
        }
        async void tblSavex(object sender, EventArgs e)
        {
            try
            {
                // The match is by the buffer's TableID. If the ID was changed in the bottom grid,
                // the entry under the old ID is not removed, and a copy of the buffer is added
                // beside it.
                _tbls.Data.Remove(_tbls.Data.Where(x => x.TableID == _tmptbl.TableID).FirstOrDefault());
                _tbls.Data.Add(_tmptbl.ShallowCopy());
                // The buffer is disposed and replaced with a blank table, and the bottom grid is
                // rebound so the form clears.
                _tmptbl.Dispose();
                _tmptbl = new OrderTable();
                grdBottom.DataContext = _tmptbl;
                await saveAsync();
                LoadTable();
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "", 2);
            }
        }
        /// <summary>
        /// Serializes all floors indented, writes them to the file, then resets the drag target and
        /// disposes the current buffers. Callers follow with LoadTable, which rebuilds _flrs.Data
        /// and _tbls from the file.
        /// </summary>
        async Task saveAsync()
        {
            string jsonstr = JsonConvert.SerializeObject(_flrs, Formatting.Indented);
            await PelbeVanHelper.ToFile("settings/Tables.json", jsonstr);
            // This fresh control is not placed in any grid, so later drags or key moves act on it
            // and not on a visible table.
            _ttablbtn = new UCTableBtn();
            _tbls.Dispose();
            _tmptbl.Dispose();
        }
        /// <summary>
        /// Copies the clicked table into the buffer, so edits in the bottom grid leave the stored
        /// entry unchanged until tblSavex.
        /// </summary>
        void editx(object sender, EventArgs e)
        {
            _ttablbtn = sender as UCTableBtn;
            _tmptbl = ((sender as UCTableBtn).DataContext as OrderTable).ShallowCopy();
            grdBottom.DataContext = _tmptbl;

        }
        private void cmbFloor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
        private void MainGrid_MouseMove(object sender, MouseEventArgs e)
        {
            fp_Move_Control(sender, e);
        }
        private void tablechild_MouseMove(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Hand;
            fp_Move_Control(sender, e);
        }
        /// <summary>
        /// Moves the target only while the left button is held and the target is not null;
        /// otherwise the cursor returns to the arrow.
        /// </summary>
        private void fp_Move_Control(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (_ttablbtn != null)
                {
                    // Uses the position relative to the window, truncated to whole pixels. For
                    // example, a cursor at (120.7, 45.2) with a zero offset gives X 120 and Y 45,
                    // and those values also fill posXtxt and posYtxt.
                    Point p = e.GetPosition(this);
                    var currentpoint_y = (int)p.Y;
                    var currentpoint_x = (int)p.X;
                    _ttablbtn.RenderTransform = new TranslateTransform()
                    {
                        X = currentpoint_x - relativePoint.X,
                        Y = currentpoint_y - relativePoint.Y
                    };
                    posYtxt.Text = (currentpoint_y - relativePoint.Y).ToString();
                    posXtxt.Text = (currentpoint_x - relativePoint.X).ToString();
                    Mouse.OverrideCursor = Cursors.Hand;
                }
            }
            else
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }
        /// <summary>
        /// Arrows or numpad 4/8/6/2 move the target by 1 pixel, and by 10 with Ctrl. Numpad 7/9/1/3
        /// move it diagonally in the same steps. Ctrl must be the only modifier held, because
        /// Modifiers is compared for equality. Return redraws the layout and Escape cancels.
        /// </summary>
        private void tablechild_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Reads the current offset from the transform's matrix and truncates it to int.
            var moveX = (int)_ttablbtn.RenderTransform.Value.OffsetX;
            var moveY = (int)_ttablbtn.RenderTransform.Value.OffsetY;
            if ((e.Key == Key.Left || e.Key == Key.NumPad4) && Keyboard.Modifiers == ModifierKeys.Control)
            {
                moveX -= 10;
            }
            else if ((e.Key == Key.Up || e.Key == Key.NumPad8) && Keyboard.Modifiers == ModifierKeys.Control)
            {
                moveY -= 10;
            }
            else if ((e.Key == Key.Right || e.Key == Key.NumPad6) && Keyboard.Modifiers == ModifierKeys.Control)
            {
                moveX += 10;
            }
            else if ((e.Key == Key.Down || e.Key == Key.NumPad2) && Keyboard.Modifiers == ModifierKeys.Control)
            {
                moveY += 10;
            }
            else if (e.Key == Key.Left || e.Key == Key.NumPad4)
            {
                moveX -= 1;
            }
            else if (e.Key == Key.Up || e.Key == Key.NumPad8)
            {
                moveY -= 1;
            }
            else if (e.Key == Key.Right || e.Key == Key.NumPad6)
            {
                moveX += 1;
            }
            else if (e.Key == Key.Down || e.Key == Key.NumPad2)
            {
                moveY += 1;
            }
            else if (e.Key == Key.NumPad9 && Keyboard.Modifiers == ModifierKeys.Control)
            {
                moveY -= 10;
                moveX += 10;
            }
            else if (e.Key == Key.NumPad3 && Keyboard.Modifiers == ModifierKeys.Control)
            {
                moveY += 10;
                moveX += 10;
            }
            else if (e.Key == Key.NumPad1 && Keyboard.Modifiers == ModifierKeys.Control)
            {
                moveY += 10;
                moveX -= 10;
            }
            else if (e.Key == Key.NumPad7 && Keyboard.Modifiers == ModifierKeys.Control)
            {
                moveY -= 10;
                moveX -= 10;
            }
            else if (e.Key == Key.NumPad9)
            {
                moveY -= 1;
                moveX += 1;
            }
            else if (e.Key == Key.NumPad3)
            {
                moveY += 1;
                moveX += 1;
            }
            else if (e.Key == Key.NumPad1)
            {
                moveY += 1;
                moveX -= 1;
            }
            else if (e.Key == Key.NumPad7)
            {
                moveY -= 1;
                moveX -= 1;
            }
            else if (e.Key == Key.Return)
            {
                btnSaveTable_Click(null, null);
            }
            else if (e.Key == Key.Escape)
            {
                btnCancelTable_Click(null, null);
            }
            // A move is applied only if both coordinates stay non-negative. For example, from X 3,
            // Ctrl+Left gives -7, so the table does not move at all.
            if (moveX >= 0 && moveY >= 0)
            {
                _ttablbtn.RenderTransform = new TranslateTransform()
                {
                    X = moveX,
                    Y = moveY
                };
            }
        }
        /// <summary>
        /// Adds a table. The checks stop at the first failure and focus the offending control:
        /// blank name, name already used on this floor, no table type, no floor.
        /// </summary>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            if (_tmptbl.TableID == "")
            {
                MessageBox1.ShowN("Table name should not be blank", "", 2);
                txtTableName.Focus();
                return;
            }
            if (_tbls.Data.Any(i => i.TableID == _tmptbl.TableID))
            {
                MessageBox1.ShowN("Table name already exists", "", 2);
                txtTableName.Focus();
                return;
            }
            if (cmbTable.SelectedItem == null)
            {
                MessageBox1.ShowN("Select any table type", "", 2);
                cmbTable.Focus();
                return;
            }
            if (cmbFloor.Text == "")
            {
                MessageBox1.ShowN("Select any floors", "", 2);
                cmbFloor.Focus();
                return;
            }
            // SingleOrDefault throws if two floors share a name, so floor names must be unique.
            var flring = _flrs.Data.Where(x => x.floor == cmbFloor.Text).SingleOrDefault();
            bool newflr = false;
            // A floor name not yet in the list creates a new floor entry, so the table is added to
            // that new floor.
            if (flring == null)
            {
                MessageBox1.ShowN("New Floor Added", "", 2);
                OrderTableList flr = new OrderTableList() { floor = cmbFloor.Text };
                _flrs.Data.Add(flr);

                newflr = true;
            }
            // The chir value is the combo's selected value parsed as an int.
            _tmptbl.chir = ZendeRixHelper.ConvertToInt(cmbTable.SelectedValue.ToString());
            _tmptbl.TableID = txtTableName.Text;
            // Looks the floor up again, which also finds a floor added just above, and stores a
            // copy of the buffer in it.
            _flrs.Data.Where(x => x.floor == cmbFloor.Text).SingleOrDefault().Data.Add(_tmptbl.ShallowCopy());
            _tmptbl.Dispose();
            grdBottom.DataContext = _tmptbl;
            txtTableName.Text = "";
            await saveAsync();
            LoadTable();
        }
        private void btnSaveTable_Click(object sender, RoutedEventArgs e)
        {
            LoadTable();
        }
        private void btnRotateTable_Click(object sender, RoutedEventArgs e)
        {
        }
        private void btnCancelTable_Click(object sender, RoutedEventArgs e)
        {
            // Puts the target back at its origin and hides it.
            _ttablbtn.RenderTransform = new TranslateTransform()
            {
                X = 0,
                Y = 0
            };
            _ttablbtn.Visibility = Visibility.Hidden;
            relativePoint = new Point(0, 0);
        }

        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            LoadTable();
        }
        /// <summary>
        /// Rebuilds every floor button and table control from the file on each call, so all earlier
        /// UI elements are discarded.
        /// </summary>
        public async void LoadTable()
        {
            grdMain.Children.Clear();
            // Clearing Items would lose the combo text, so the text is kept here and restored at
            // the end.
            string tempText = cmbFloor.Text;
            cmbFloor.Items.Clear();
            grdFloors.Children.Clear();
            string txt = await PelbeVanHelper.FromFile("settings/Tables.json");
            // If the text is not valid JSON, the grids stay empty and _flrs keeps its previous
            // data.
            if (ZendeRixHelper.IsValidJson(txt))
            {
                _flrs.Data = JsonConvert.DeserializeObject<OrderFloorList>(txt).Data;
                foreach (var item in _flrs.Data)
                {
                    cmbFloor.Items.Add(item.floor);
                    UCFloorButton fb = new UCFloorButton();
                    fb.btnSelect.DataContext = item;
                    grdFloors.Children.Add(fb);

                }
                if (_flrs.Data.Count > 0)
                {
                    // With no floor chosen yet, the first floor in the file is shown.
                    if (selectedFloor == "")
                    {
                        selectedFloor = _flrs.Data[0].floor;
                    }
                    // selectedFloor must name a floor present in the file, because the loop below
                    // reads _tbls.Data.
                    _tbls = _flrs.Data.Where(x => x.floor == selectedFloor).SingleOrDefault();
                    foreach (var item in _tbls.Data)
                    {
                        UCTableBtn tableui = new UCTableBtn(item, true);
                        // zoom is a percentage. For example, zoom 150 scales the table by 1.5 on
                        // both axes.
                        tableui.LayoutTransform = new ScaleTransform(item.zoom / 100d, item.zoom / 100d);
                        grdMain.Children.Add(tableui);
                    }
                }
            }
            cmbFloor.Text = tempText;
        }
        /// <summary>
        /// After confirmation, deletes the table row whose id is the button's Uid, then the chair
        /// rows with that tableid, then redraws.
        /// </summary>
        private async void btndelete_click(object sender, RoutedEventArgs e)
        {
            if (await MessageBox1.ShowMD("Are you sure want to delete this table", "Delete Table") == ZendeRix.Constants.MessageBoxResult.Yes)
            {
                var bt = sender as Button;
                ZendeRix.cs.PelbeVanDb.MySQLWork("DELETE FROM `table` WHERE `id`='" + MySqlHelper.EscapeString(bt.Uid.ToString()) + "';", "", "");
                ZendeRix.cs.PelbeVanDb.MySQLWork("DELETE FROM `chair` WHERE `tableid`='" + MySqlHelper.EscapeString(bt.Uid.ToString()) + "';", "", "");
                LoadTable();
            }
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Deleting a floor needs more than one entry in the combo. The floor, table and chair
        /// deletes for the item's Uid are sent as one command string, then the item is removed and
        /// the first floor selected.
        /// </summary>
        private async void Button_Click_2(object sender, RoutedEventArgs e)
        {
            ComboBoxItem cmbi = cmbFloor.SelectedItem as ComboBoxItem;

            if (cmbFloor.Items.Count > 1)
            {
                if (await MessageBox1.ShowMD("Are you sure want to delete this floor?", "Delete Confirmation") == ZendeRix.Constants.MessageBoxResult.Yes)
                {
                    string floorId = MySqlHelper.EscapeString(cmbi.Uid.ToString());
                    ZendeRix.cs.PelbeVanDb.MySQLWork("DELETE FROM `floors` WHERE `floorid`='" + floorId + "';" +
                     "DELETE FROM `table` WHERE `floor`='" + floorId + "';" +
                     "DELETE FROM `chair` WHERE `floorid`='" + floorId + "';", "", "");
                    cmbFloor.Items.Remove(cmbi);
                    cmbFloor.SelectedIndex = 0;
                }
            }
            else
            {
                MessageBox1.ShowMD("Minimum One Floor needed", "Delete Warning", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.Warning);
                return;
            }
        }

        /// <summary>
        /// On Yes, writes the layout and closes the window. Any other answer leaves the window open
        /// and the file unwritten.
        /// </summary>
        private async void Button_Click_3(object sender, RoutedEventArgs e)
        {
            if (await MessageBox1.ShowMD("Do you want to save?", "Save") == ZendeRix.Constants.MessageBoxResult.Yes)
            {
                await saveAsync();
                Close();
            }
        }
    }
}
