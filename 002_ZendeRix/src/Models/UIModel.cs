/*
 * Defines the bindable data objects behind the item, online-store and order screens, each raising
 * INotifyPropertyChanged so a view can follow changes. Items are put into collections as
 * ShallowCopy clones, so editing the source object later does not alter what a list holds. Dispose
 * on these types resets values or empties collections rather than freeing resources, so an
 * instance stays usable afterwards. AllMainOnlineModel ties the others together: its getters
 * create missing sub-objects on first read, and choosing SelectedItem copies that item into Item
 * and the search fields of searchdetails.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using static ZendeRix.Models.ItemsModel;
using System.Threading.Tasks;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// Holds no state of its own. It only groups the screen models as nested types, so they are
    /// named UIModel.dataItem, UIModel.PelbevanItems and so on.
    /// </summary>
    public partial class UIModel
    {
        /// <summary>
        /// One item row with price, discount and stock values; it is what onlineitems collects and
        /// what AllMainOnlineModel holds in oitems and oitemsTemp.
        /// </summary>
        public class dataItem : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// These are plain auto-properties, so setting one raises no PropertyChanged; a bound
            /// view sees new values only when the whole dataItem is replaced or its collection
            /// changes.
            /// </summary>
            public string sku { get; set; } = "";
            public string itemid { get; set; } = "";
            public string itemname { get; set; } = "";
            public string unit { get; set; } = "";
            public double price { get; set; } = 0;
            public double discount { get; set; } = 0;
            public double disc_price { get; set; } = 0;
            public double Stock { get; set; } = 0;
            public bool enable { get; set; } = false;

            public dataItem ShallowCopy()
            {

                // MemberwiseClone copies every field, including the event's delegate field, so the
                // clone starts out with the same PropertyChanged subscribers as the original.
                return (dataItem)this.MemberwiseClone();
            }

            /// <summary>
            /// Resets values so the same instance can be reused; nothing is released, and the
            /// object stays valid after this call.
            /// </summary>
            public void Dispose()
            {
                itemid = "";
                itemname = "";
                unit = "";
                price = 0;
                discount = 0;
                disc_price = 0;
                Stock = 0;

            }

        }

        public class moqatar_Data : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Each new instance takes the day it was created, formatted as two-digit day,
            /// two-digit month and four-digit year, separated by dashes.
            /// </summary>
            public string Date { get; set; } = DateTime.Today.ToString("dd-MM-yyyy");
            public string Outlet { get; set; } = "";
            public double Revenue { get; set; }

            public void Dispose()
            {
               // Uses the date at the moment Dispose runs, not the date the object was created, so
               // a reset on a later day gives a different Date.
               Date  =DateTime.Today.ToString("dd-MM-yyyy");
                Outlet = "";
                Revenue = 0;
            }
        }

        public partial class PelbevanItems : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            private bool _IsChecked;
            /// <summary>
            /// Every property setter below calls InputChange, which raises PropertyChanged for all
            /// fourteen data properties, not just the one that changed.
            /// </summary>
            public bool IsChecked
            {
                get { return _IsChecked; }
                set { _IsChecked = value; InputChange(); }
            }

            private string _UID = "";
            public string UID
            {
                get { return _UID; }
                set { _UID = value; InputChange(); }
            }


            private string _Name = "";
            public string Name
            {
                get { return _Name; }
                set { _Name = value; InputChange(); }
            }

            private double _SellingPrice;
            public double SellingPrice
            {
                get { return _SellingPrice; }
                set { _SellingPrice = value; InputChange(); }
            }

            private double _MRP;
            public double MRP
            {
                get { return _MRP; }
                set { _MRP = value; InputChange(); }
            }

            private string _size = "";
            public string size
            {
                get { return _size; }
                set { _size = value; InputChange(); }
            }

            private double _SellingPrice1;
            public double SellingPrice1
            {
                get { return _SellingPrice1; }
                set { _SellingPrice1 = value; InputChange(); }
            }

            private string _v = "";
            public string v
            {
                get { return _v; }
                set { _v = value; InputChange(); }
            }

            private string _wooid = "";
            public string wooid
            {
                get { return _wooid; }
                set { _wooid = value; InputChange(); }
            }

            private string _parentid = "";
            public string parentid
            {
                get { return _parentid; }
                set { _parentid = value; InputChange(); }
            }

            /// <summary>
            /// Stock's backing field _Stock is declared further down, next to _Color; declaration
            /// order inside a class does not matter in C#.
            /// </summary>
            public double Stock { get=> _Stock; set { _Stock = value; InputChange(); } }
            private string _verify = "";
            public string verify
            {
                get { return _verify; }
                set { _verify = value; InputChange(); }
            }

            private string _Color="";
            private double _Stock;

            public string Color
            {
                get { return _Color; }
                set { _Color = value; InputChange(); }
            }

            private string _variant = "";
            public string variant
            {
                get { return _variant; }
                set { _variant = value; InputChange(); }
            }

            private bool _boolvariantdelet;
            /// <summary>
            /// The three boolvariant flags notify only their own name and are not part of
            /// InputChange, so changing them does not refresh the other bound properties, and vice
            /// versa.
            /// </summary>
            public bool boolvariantdelet
            {
                get { return _boolvariantdelet; }
                set { _boolvariantdelet = value; OnPropertyChanged("boolvariantdelet"); }
            }

            private bool _boolvariantimage;
            public bool boolvariantimage
            {
                get { return _boolvariantimage; }
                set { _boolvariantimage = value; OnPropertyChanged("boolvariantimage"); }
            }

            private bool _boolvariantdeleall;
            public bool boolvariantdeleall
            {
                get { return _boolvariantdeleall; }
                set { _boolvariantdeleall = value; OnPropertyChanged("boolvariantdeleall"); }
            }

            public PelbevanItems ShallowCopy()
            {

                // Used by PelbevanItemsList.AddPelbeVanList, so each list entry is a separate
                // object; like dataItem's copy, it shares the original's PropertyChanged handlers.
                return (PelbevanItems)this.MemberwiseClone();
            }

            /// <summary>
            /// Raising every name lets any single change refresh the whole row. Example: setting
            /// Name fires fourteen PropertyChanged events, one of them for Name itself.
            /// </summary>
            public void InputChange()
            {
                OnPropertyChanged("IsChecked");
                OnPropertyChanged("UID");
                OnPropertyChanged("Name");
                OnPropertyChanged("SellingPrice");
                OnPropertyChanged("MRP");
                OnPropertyChanged("size");
                OnPropertyChanged("SellingPrice1");
                OnPropertyChanged("v");
                OnPropertyChanged("wooid");
                OnPropertyChanged("parentid");
                OnPropertyChanged("verify");
                OnPropertyChanged("Stock");
                OnPropertyChanged("Color");
                OnPropertyChanged("variant");

            }

            /// <summary>
            /// Each assignment goes through a setter. The thirteen assignments that use InputChange
            /// fire fourteen events each, 182 in total, and the three flags fire one each, 185
            /// events per Dispose.
            /// </summary>
            public void Dispose()
            {
                UID = "";
                Name = "";
                SellingPrice = 0;
                MRP = 0;
                size = "";
                SellingPrice1 = 0;
                v = "";
                verify = "";
                wooid = "";
                parentid = "";
                Stock = 0;
                Color = "";
                IsChecked = false;
                boolvariantdelet = false;
                boolvariantimage = false;
                boolvariantdeleall = false;
            }

            /// <summary>
            /// The item's inventory flag on Valtero; StockUpdate sends it with the item's wooid.
            /// </summary>
            public int inventory { get; set; }

            /// <summary>
            /// The item's active flag on Valtero; StockUpdate sends it with the item's wooid.
            /// </summary>
            public int active { get; set; }
        }


        /// <summary>
        /// A wrapper around one observable collection of PelbevanItems, used both by
        /// AllMainOnlineModel directly and through itemonline.pelbevanItemsList.
        /// </summary>
        public class PelbevanItemsList : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            /// <summary>
            /// The getter creates the collection on first read, so sincalist never returns null
            /// even after null is assigned. The setter raises PropertyChanged, so a list bound to
            /// sincalist follows a new collection.
            /// </summary>
            private ObservableCollection<PelbevanItems>? _sincalist;
            public ObservableCollection<PelbevanItems>? sincalist
            {
                get { return _sincalist ?? (_sincalist = new()); }
                set { _sincalist = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// Adds a copy, not the argument itself, so a caller can reuse and reset one
            /// PelbevanItems object while filling the list. The sincalist getter makes sure a
            /// collection exists first.
            /// </summary>
            public void AddPelbeVanList(PelbevanItems pelbevanItems)
            {
                sincalist.Add(pelbevanItems.ShallowCopy());
            }
            /// <summary>
            /// Swaps in a new collection instead of clearing the old one. Holders of the old
            /// instance keep its items; bindings get the new one through sincalist's notification.
            /// </summary>
            public void Dispose()
            {
                sincalist = new();
            }
        }
        public partial class AllMainOnlineModel : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Holds the search text and store fields; SelectedItem writes into it, and Dispose
            /// resets it.
            /// </summary>
            private itemonline _searchdetails;
            public itemonline searchdetails
            {
                get { return _searchdetails ?? (_searchdetails = new()); }
                set { _searchdetails = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// An auto-property: assigning it raises nothing by itself, which is why the
            /// SelectedItem setter raises "Item" explicitly after replacing it.
            /// </summary>
            public ItemsMain Item { get; set; } = new();

            private ItemsMain _selectedItem;
            public ItemsMain SelectedItem
            {
                get => _selectedItem;
                set
                {
                    // When == finds the new value equal to the current one, the setter stops
                    // early, so choosing the same item twice does not copy it again or overwrite
                    // edits made to Item.
                    if (_selectedItem == value) return;
                    _selectedItem = value;
                    OnPropertyChanged();

                    // Setting null still raises SelectedItem's change, but Item and the search
                    // fields keep their last values.
                    if (_selectedItem != null)
                    {
                        // ShallowCopy(true) is given a fallback: if it returns null, Item becomes
                        // a new empty ItemsMain instead.
                        Item = _selectedItem?.ShallowCopy(true) ?? new ();
                        // Copies from Item, the copy just made, rather than from the selected
                        // object, so both search fields match what Item shows.
                        searchdetails.itemsearch = Item.Name;
                        searchdetails.woouid = Item.uidx;
                        // Raised last, after searchdetails has been updated, so a view re-reading
                        // Item also finds the search fields already set.
                        OnPropertyChanged("Item");
                    }
                }
            }
                

            private onlineitems _mainitem;
            public onlineitems mainitem
            {
                get { return _mainitem ?? (_mainitem = new()); }
                set { _mainitem = value; OnPropertyChanged(); }
            }

            private ZendeRix.Models.ecwid.products.EcwidRoot _ecwiditems;
            public ZendeRix.Models.ecwid.products.EcwidRoot ecwiditems
            {
                get { return _ecwiditems ?? (_ecwiditems = new()); }
                // The equality guard skips both the assignment and the notification when the same
                // instance is set again; the same pattern is used for oitems and oitemsTemp.
                set { if (_ecwiditems == value) return; _ecwiditems = value; OnPropertyChanged(); }
            }

            private dataItem _oitems;
            public dataItem oitems
            {
                get { return _oitems ?? (_oitems = new()); }
                set { if (_oitems == value) return; _oitems = value; OnPropertyChanged(); }
            }

            private dataItem _oitemsTemp;
            public dataItem oitemsTemp
            {
                get { return _oitemsTemp ?? (_oitemsTemp = new()); }
                set { if (_oitemsTemp == value) return; _oitemsTemp = value; OnPropertyChanged(); }
            }

            private PelbevanItemsList _pelbevanItemsList;

            public PelbevanItemsList pelbevanItemsList
            {
                // This list is separate from searchdetails.pelbevanItemsList; the two refer to one
                // object only if code assigns the same instance to both.
                get { return _pelbevanItemsList ?? (_pelbevanItemsList = new()); }
                set { _pelbevanItemsList = value; OnPropertyChanged(); }
            }

            private ZendeRix.Models.telvara.items.ItemRoot _itemsdd;

            public ZendeRix.Models.telvara.items.ItemRoot itemsdd
            {
                get { return _itemsdd ?? (_itemsdd = new()); }
                set { _itemsdd = value; OnPropertyChanged(); }
            }

            private PelbevanItemsList _ssitemlist;
            public PelbevanItemsList ssitemlist
            {
                // A second, independent PelbevanItemsList with the same lazy getter; Dispose
                // resets it separately.
                get { return _ssitemlist ?? (_ssitemlist = new()); }
                set { _ssitemlist = value; OnPropertyChanged(); }
            }

            private ItemsModel.centralstock_Result _list;

            public ItemsModel.centralstock_Result list
            {
                get { return _list ?? (_list = new()); }
                set { _list = value; OnPropertyChanged(); }
            }

            private ZendeRix.Models.ecwid.products.Item _singleitemdd;

            public ZendeRix.Models.ecwid.products.Item singleitemdd
            {
                get { return _singleitemdd ?? (_singleitemdd = new()); }
                set { _singleitemdd = value; OnPropertyChanged(); }
            }



            /// <summary>
            /// Every getter used here creates its object when none exists yet, so each call below
            /// acts on a real instance, even one created by Dispose itself.
            /// </summary>
            public void Dispose()
            {
                // searchdetails.Dispose resets the list held by searchdetails. That is a different
                // object from pelbevanItemsList below unless the same instance was assigned to both.
                searchdetails?.Dispose();
                mainitem?.Dispose();
                oitems?.Dispose();
                pelbevanItemsList?.Dispose();
                ssitemlist?.Dispose();
            }

            /// <summary>
            /// Shows one status line of an online item sync. Level 4 is a failure; any other level
            /// is information.
            /// </summary>
            public Task Comms(string message, int level)
            {
                // Only the exact value 4 selects ShowE; 0, negative values and anything else go to
                // ShowI.
                if (level == 4)
                {
                    MessageBox2.GetService().ShowE(message, "", 2);
                }
                else
                {
                    MessageBox2.GetService().ShowI(message, "", 2);
                }
                // Returns a task that has already finished, so awaiting Comms continues at once,
                // right after the message call returns.
                return Task.CompletedTask;
            }
        }
        public class itemonline : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }


            /// <summary>
            /// The private auto-properties act as backing stores; only the public wrappers raise
            /// PropertyChanged.
            /// </summary>
            private string _onlinestore{ get; set; } = "";
            public string onlinestore
            {
                get { return _onlinestore; }
                set { _onlinestore = value; OnPropertyChanged("onlinestore"); }
            }

            private string _itemsearch { get; set; } = "";
            public string itemsearch
            {
                get { return _itemsearch; }
                set { _itemsearch = value; OnPropertyChanged("itemsearch"); }
            }

            private string _woouid { get; set; } = "";
            public string woouid
            {
                get { return _woouid; }
                set { _woouid = value; OnPropertyChanged("woouid"); }
            }

            private string _onlineitemsearch { get; set; } = "";
            public string onlineitemsearch
            {
                get { return _onlineitemsearch; }
                set { _onlineitemsearch = value; OnPropertyChanged("onlineitemsearch"); }
            }

            private UIModel.PelbevanItemsList _pelbevanItemsList;

            public UIModel.PelbevanItemsList pelbevanItemsList
            {
                get { return _pelbevanItemsList ?? (_pelbevanItemsList = new()); }
                set { _pelbevanItemsList = value; OnPropertyChanged("pelbevanItemsList"); }
            }


            public void Dispose()
            {
                onlinestore = "";
                itemsearch = "";
                onlineitemsearch = "";
                // The getter creates the list if none exists, and the list's Dispose swaps in a
                // new collection, so views bound to the old collection keep the old items.
                pelbevanItemsList.Dispose();
                woouid = "";
            }
        }

        public class onlineitems : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Assigning a new collection raises nothing; only Addonlineitem raises "onlineitem".
            /// </summary>
            public ObservableCollection<dataItem> onlineitem { get; set; } = new ();
            public void Addonlineitem(dataItem dataItem)
            {
                // Stores a copy, so later changes to the passed dataItem do not show up in the
                // collection.
                onlineitem.Add(dataItem.ShallowCopy());
                OnPropertyChanged("onlineitem");
                // Raising FilterOnlineItem lets a view re-read whatever sequence was last assigned
                // there; this method does not change that sequence itself.
                OnPropertyChanged("FilterOnlineItem");
            }

            /// <summary>
            /// Starts as null and stays null until some code assigns a sequence.
            /// </summary>
            private IEnumerable<dataItem> _filterOnlineItem;
            public IEnumerable<dataItem> FilterOnlineItem { get => _filterOnlineItem; set { _filterOnlineItem = value; OnPropertyChanged(); } }
            private dataItem _selectedItem;
            public dataItem selectedItem
            {
                // Never returns null: the first read, or a read after null was assigned, creates
                // an empty dataItem.
                get { return _selectedItem ?? (_selectedItem = new()); }
                set { _selectedItem = value; OnPropertyChanged("selectedItem"); }
            }


            public void Dispose()
            {
                // Clear keeps the same collection instance, so views bound to it receive
                // ObservableCollection's own reset notice.
                onlineitem.Clear();
            }
        }
        /// <summary>
        /// One order row; all amounts, such as tax, subtotal and grand_total, are kept as strings
        /// as received, so any arithmetic must parse them first.
        /// </summary>
        public class dataorders : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            private string _id = "";
            public string id
            {
                get { return _id; }
                set { _id = value; OnPropertyChanged("id"); }
            }

            private string _delivery_time = "";
            public string delivery_time
            {
                get { return _delivery_time; }
                set { _delivery_time = value; OnPropertyChanged("delivery_time"); }
            }

            private string _date = "";
            public string date
            {
                get { return _date; }
                set { _date = value; OnPropertyChanged("date"); }
            }

            private string _shipping_address = "";
            public string shipping_address
            {
                get { return _shipping_address; }
                set { _shipping_address = value; OnPropertyChanged("shipping_address"); }
            }

            private string _payment_type = "";
            public string payment_type
            {
                get { return _payment_type; }
                set { _payment_type = value; OnPropertyChanged("payment_type"); }
            }

            private string _payment_status = "";
            public string payment_status
            {
                get { return _payment_status; }
                set { _payment_status = value; OnPropertyChanged("payment_status"); }
            }

            private string _tax = "";
            public string tax
            {
                get { return _tax; }
                set { _tax = value; OnPropertyChanged("tax"); }
            }

            private string _subtotal = "";
            public string subtotal
            {
                get { return _subtotal; }
                set { _subtotal = value; OnPropertyChanged("subtotal"); }
            }

            private string _shipping_cost = "";
            public string shipping_cost
            {
                get { return _shipping_cost; }
                set { _shipping_cost = value; OnPropertyChanged("shipping_cost"); }
            }

            private string _grand_total = "";
            public string grand_total
            {
                get { return _grand_total; }
                set { _grand_total = value; OnPropertyChanged("grand_total"); }
            }

            private string _pelbevan_status = "";
            public string pelbevan_status
            {
                get { return _pelbevan_status; }
                set { _pelbevan_status = value; OnPropertyChanged("pelbevan_status"); }
            }

            private bool _flag;
            public bool flag
            {
                get { return _flag; }
                set { _flag = value; OnPropertyChanged("flag"); }
            }

            public dataorders ShallowCopy()
            {

                // MemberwiseClone copies fields and the PropertyChanged delegate, so the copy
                // shares its subscribers with the original.
                return (dataorders)this.MemberwiseClone();
            }

            /// <summary>
            /// Each reset goes through a setter, so every cleared field raises its own
            /// PropertyChanged.
            /// </summary>
            public void Dispose()
            {
                delivery_time = "";
                id = "";
                date = "";
                shipping_address = "";
                payment_type = "";
                payment_status = "";
                tax = "";
                subtotal = "";
                shipping_cost = "";
                grand_total = "";
                pelbevan_status = "";
            }
        }
        public class onlineorders : IDisposable, INotifyPropertyChanged
        {

            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            /// <summary>
            /// A plain List, not an observable one, so adding or removing orders tells no view;
            /// only assigning a new list through the setter raises "onlineorder".
            /// </summary>
            private List<dataorders> _onlineorder  = new();
            public List<dataorders> onlineorder
            {
                get { return _onlineorder; }
                set { _onlineorder = value; OnPropertyChanged("onlineorder"); }
            }


            public void Dispose()
            {
                // Clearing a List raises no notification, so a bound view keeps showing the old
                // rows until the property is reassigned or refreshed.
                onlineorder.Clear();
            }

        }
        public class single_order_items : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// One line of a single order; these auto-properties raise no PropertyChanged when set.
            /// </summary>
            public int product_id { get; set; }
            public string name { get; set; } = "";
            public int quantity { get; set; }
            public double unit_price { get; set; }
            public double discount { get; set; }
            public double price { get; set; }

            public single_order_items ShallowCopy()
            {
                // Every field is a number or a string, so the copy is fully independent apart from
                // the shared PropertyChanged handlers.
                return (single_order_items)this.MemberwiseClone();
            }

            public void Dispose()
            {
                product_id = 0;
                name = "";
                quantity = 0;
                unit_price = 0;
                discount = 0;
                price = 0;
            }
        }
        public class onlineorder_items : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// The property has the same name as its element type; inside this class,
            /// single_order_items refers to this property.
            /// </summary>
            public ObservableCollection<single_order_items> single_order_items { get; set; } = new();

            public void Dispose()
            {
                // Empties the existing collection in place, so views bound to it see the reset and
                // go on tracking the same instance.
                this.single_order_items.Clear();
            }
        }

    }
}
