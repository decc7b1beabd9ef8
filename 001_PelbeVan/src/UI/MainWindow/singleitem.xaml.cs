/*
 * Drives one invoice line row in the sale list. The control's DataContext is the line
 * (InvoiceData) and its Tag is the owning InvoiceMainDatas; handlers reach both by casting, so
 * both must be set before a button or text event fires. Plus, minus and delete act differently on
 * rows whose NUE is "edit" in any letter case. Such rows are not changed in place: added units go
 * into a separate row with empty NUE, and removed units go into a zero-priced "delete1" row with
 * negative qty. After each change the owner's inputchenge recalculates, and a static Returnitem
 * event passes return rows to its subscribers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using ZendeRix.Models.SalesModel;
using ZendeRix.cs;
using System.Linq;

using ZendeRix.VM;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Interaction logic for SingleItem.xaml
    /// </summary>
    public partial class SingleItem : UserControl
    {
        /// <summary>
        /// Static, so one subscription receives return requests from every SingleItem instance;
        /// rtnbtn_Click raises it with the row's InvoiceData as sender.
        /// </summary>
        public static event EventHandler Returnitem;

        public SingleItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Plus button. For an edited row the added unit goes into a separate row with empty NUE,
        /// so the edited row keeps its quantity.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if ((this.DataContext as InvoiceData).NUE.ToLower() == "edit")
            {
                var _IMD = (this.Tag as InvoiceMainDatas);

                // The copy is assigned to _InvoiceData before its fields are reset below; both
                // names refer to the same object, so the resets are visible through
                // _IMD._InvoiceData when AddData(true) runs.
                var _data = (this.DataContext as InvoiceData).ShallowCopy();
                _IMD._InvoiceData = _data;

                // Looks for an earlier add-on row with the same uid, Name, qtyin and price;
                // SingleOrDefault below expects at most one such row and throws when more match.
                if (_IMD.Data.Where(i =>
                    i.uid == _data.uid
                    && i.Name == _data.Name
                    && i.qtyin == _data.qtyin
                    && i.price == _data.price
                    && i.NUE == ""
                    ).Count() > 0)
                {

                    _IMD.Data.Where(i =>
                    i.uid == _data.uid
                    && i.Name == _data.Name
                    && i.qtyin == _data.qtyin
                    && i.price == _data.price
                    && i.NUE == ""
                    ).SingleOrDefault().qty += 1;

                }
                else
                {
                    // No add-on row yet, so the copy becomes one with a fresh id and quantity 1.
                    // Example: an edited row of qty 2 pressed once stays at 2, and a new row of
                    // qty 1 is added.
                    _data.uniqid = Guid.NewGuid().ToString("N");
                    _data.NUE = "";
                    _data.RunningOrder = false;
                    _data.qty = 1;
                    _IMD.AddData(true);
                }

            }
            else
            {
                (this.DataContext as InvoiceData).qty += 1;
            }


            (this.Tag as InvoiceMainDatas).inputchenge();
        }

        /// <summary>
        /// Return rows get only the return button and a disabled quantity box instead of plus,
        /// minus and delete.
        /// </summary>
        private void bg_GotFocus(object sender, RoutedEventArgs e)
        {
            addbtn.Visibility = Visibility.Visible;
            minbtn.Visibility = Visibility.Visible;
            delbtn.Visibility = Visibility.Visible;



            if ((this.DataContext as InvoiceData).isReturn == true)
            {
                addbtn.Visibility = Visibility.Collapsed;
                minbtn.Visibility = Visibility.Collapsed;
                delbtn.Visibility = Visibility.Collapsed;
                rtnbtn.Visibility = Visibility.Visible;
                qtyx.IsEnabled = false;

            }
        }

        /// <summary>
        /// Delete stays visible after focus leaves; only plus and minus hide.
        /// </summary>
        private void bg_LostFocus(object sender, RoutedEventArgs e)
        {
            addbtn.Visibility = Visibility.Collapsed;
            minbtn.Visibility = Visibility.Collapsed;
        }
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Handled is set when IsTextNumeric returns true, which blocks the typed text: "7" or
            // "." pass, while "a" or "-" are blocked.
            e.Handled = IsTextNumeric(e.Text);
        }

        /// <summary>
        /// Returns true when the text holds any character other than a digit or '.', so true means
        /// the text is not numeric.
        /// </summary>
        private static bool IsTextNumeric(string str)
        {
            System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("[^0-9.]");
            return reg.IsMatch(str);
        }

        private void delbtn_Click(object sender, RoutedEventArgs e)
        {
            deleteitem();


        }

        /// <summary>
        /// Minus button. A quantity of 1 or less goes to the delete confirmation. For an edited row
        /// above 1, AddToDelete moves the unit to a cancel row. Any other row is decremented in
        /// place.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var _curqty = (this.DataContext as InvoiceData).qty;
            if (_curqty - 1 <= 0)
            {
                // deleteitem is async void and returns at its dialog, so the inputchenge call
                // below runs before the user answers.
                deleteitem();
            }
            else if ((this.DataContext as InvoiceData).NUE.ToLower() == "edit" && _curqty >= 0)
            {
                AddToDelete();
            }
            else
            {
                (this.DataContext as InvoiceData).qty--;
            }


            (this.Tag as InvoiceMainDatas).inputchenge();
        }

        /// <summary>
        /// Removes one unit from an edited row and records it in a matching zero-priced "delete1"
        /// row with negative qty. Example: from qty 3, the first call leaves 2 and adds a cancel
        /// row of -1; a second call leaves 1 and moves the cancel row to -2.
        /// </summary>
        public void AddToDelete()
        {

            (this.DataContext as InvoiceData).qty--;



            var _IMD = (this.Tag as InvoiceMainDatas);

            var _inv = (this.DataContext as InvoiceData).ShallowCopy();
            _IMD._InvoiceData = _inv;

            if (_IMD.Data.Where(s =>
            s.uid == _inv.uid && s.Name == _inv.Name && s.qtyin == _inv.qtyin && s.price == 0 && s.NUE == "delete1"
            ).Count() > 0)
            {

                // An existing cancel row absorbs the unit, so no new row is added.
                _IMD.Data.Where(s =>
            s.uid == _inv.uid && s.Name == _inv.Name && s.qtyin == _inv.qtyin && s.price == 0 && s.NUE == "delete1"
            ).SingleOrDefault().qty -= 1;
                return;
            }

            // First removal for this item, so the copy becomes the cancel row with its own id and
            // qty -1.
            _inv.uniqid = Guid.NewGuid().ToString("N");
            _inv.NUE = "delete1";
            _inv.CancelOrder = true;
            _inv.price = 0;
            _inv.RunningOrder = false;
            _inv.qty = -1;
            _IMD.AddData(true);
            return;

        }

        /// <summary>
        /// After confirmation, an edited row becomes a cancelled entry that stays in Data. Any
        /// other row is removed from Data by its uniqid, and Single there expects exactly one
        /// match. Exceptions are shown in a message box.
        /// </summary>
        private async void deleteitem()
        {
            try
            {
                var _result = await cs.MessageBox1.ShowMD($"About to delete \n\n{(this.DataContext as InvoiceData).Name}x{(this.DataContext as InvoiceData).qty}.\n\nProceed?", "Delete", ZendeRix.Constants.MessageBoxButton.OKCancel, ZendeRix.Constants.MessageBoxImage.Warning);

                if (_result == ZendeRix.Constants.MessageBoxResult.OK)
                {
                    if ((this.DataContext as InvoiceData).NUE.ToLower() == "edit")
                    {
                        InvoiceData _invRemoveDup = null;
                        (this.Tag as InvoiceMainDatas).Data.All(x =>
                        {
                            if (x.uniqid == (this.DataContext as InvoiceData).uniqid)
                            {
                                x.NUE = "delete1";
                                x.CancelOrder = true;
                                _invRemoveDup = x;
                            }
                            return true;
                        });

                        // No row in Data has this uniqid, so nothing more is done.
                        if (_invRemoveDup == null) { return; }


                        // Folds a separate cancel row left by AddToDelete back into this row
                        // before the whole row is cancelled.
                        if ((this.Tag as InvoiceMainDatas).Data.Where(i =>
                            i.uid == _invRemoveDup.uid
                            && i.Name == _invRemoveDup.Name
                            && i.qtyin == _invRemoveDup.qtyin
                            && i.price == 0
                            && i.NUE == "delete1"
                            && !i.RunningOrder
                            ).Count() > 0)
                        {


                            var _invR = (this.Tag as InvoiceMainDatas).Data.Where(i =>
                            i.uid == _invRemoveDup.uid
                            && i.Name == _invRemoveDup.Name
                            && i.qtyin == _invRemoveDup.qtyin
                            && i.price == 0
                            && i.NUE == "delete1"
                            && !i.RunningOrder
                            ).SingleOrDefault();

                            // Adds back the cancel row's negative qty: a row of qty 1 with a
                            // cancel row of -2 becomes qty 3, and the cancel row is then removed.
                            _invRemoveDup.qty += _invR.qty * -1;


                            (this.Tag as InvoiceMainDatas).RemoveData(_invR, true);

                        }

                        // The cancelled row stays in Data with price 0.
                        _invRemoveDup.price = 0;



                        return;
                    }
                    (this.Tag as InvoiceMainDatas).RemoveData((this.Tag as InvoiceMainDatas).Data.Single(s => s.uniqid == (this.DataContext as InvoiceData).uniqid), true);
                }
                else
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                cs.MessageBox1.ShowE(ex.Message, "", 2);
            }


        }

        private void rtnbtn_Click(object sender, RoutedEventArgs e)
        {

            if (Returnitem != null)
            {
                var _invS = this.DataContext as InvoiceData;
                Returnitem(_invS, e);
            }
        }

        /// <summary>
        /// Pushes the parsed text box value into the row through inputchenge1 without recalculating
        /// the owner.
        /// </summary>
        private void qtyx_TextChanged(object sender, TextChangedEventArgs e)
        {
            (this.DataContext as InvoiceData).inputchenge1(ZendeRixHelper.ToDouble(qtyx.Text));
        }

        /// <summary>
        /// Edited rows get a tinted background and others white. The return button starts collapsed
        /// and shows only for return rows.
        /// </summary>
        private void UcMain_Loaded(object sender, RoutedEventArgs e)
        {
            if ((this.DataContext as InvoiceData).NUE.ToLower() == "edit")
            {
                bg.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFDE2E2");
            }
            else
            {
                bg.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFFFF");
            }


            rtnbtn.Visibility = Visibility.Collapsed;

            if ((this.DataContext as InvoiceData).isReturn == true)
            {
                addbtn.Visibility = Visibility.Collapsed;
                minbtn.Visibility = Visibility.Collapsed;
                delbtn.Visibility = Visibility.Collapsed;
                rtnbtn.Visibility = Visibility.Visible;
                qtyx.IsEnabled = false;

            }

        }

        private void bg_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Sets the row's editing flag and the edit-dialog flag on the owner's UI, and gives the
        /// owner a shallow copy of the row as _InvoiceData.
        /// </summary>
        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            (this.DataContext as InvoiceData).editing = true;
            (this.Tag as InvoiceMainDatas).UI.dialogEdit = true;
            (this.Tag as InvoiceMainDatas)._InvoiceData = (this.DataContext as InvoiceData).ShallowCopy();
        }

        /// <summary>
        /// Like qtyx_TextChanged, but it also recalculates the owner, and it is skipped while Tag
        /// is not an InvoiceMainDatas.
        /// </summary>
        private void qtyx_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            if (this.Tag is InvoiceMainDatas)
            {
                (this.DataContext as InvoiceData).inputchenge1(ZendeRixHelper.ToDouble(qtyx.Text));
                (this.Tag as InvoiceMainDatas).inputchenge();
            }
        }

    }
}
