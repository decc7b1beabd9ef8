/*
 * Sales data models. UnpaidBills describes one unpaid bill and turns its order type into an icon
 * name and colour. salesItemsPreview holds one invoice line as text with a nested details object.
 * CustomBillmodeConverter reads a BillMode from JSON null, text or whole numbers, and the two
 * InvoiceDataQty classes hold unit and split data. Most of these types offer ShallowCopy, and two
 * offer Dispose, which puts their fields back to default values.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ZendeRix.Constants;

namespace ZendeRix.Models
{
    namespace SalesModel
    {

        public partial class UnpaidBills : IDisposable, INotifyPropertyChanged
        {
            public string InvoiceNo { get; set; } = "";

            public string invvvtxt { get; set; } = "";

            public string CustomerName { get; set; } = "";

            public string Biller { get; set; } = "";

            public string Date { get; set; } = "";
            public string Time { get; set; } = "";

            private string _OrderType = "";
            /// <summary>
            /// Setting the type also sets Icon and IconColor: each of the four known texts maps to
            /// its own icon and ARGB colour, and any other text, including an empty one, maps to
            /// "None" and "Transparent". Only an OrderType notice is raised, even when the value
            /// has not changed, so views showing Icon or IconColor refresh only if they re-read
            /// them on that notice.
            /// </summary>
            public string OrderType
            {
                get { return _OrderType; }
                set
                {
                    _OrderType = value;
                    // Matching is exact and case-sensitive, so "table order" falls through to the
                    // default branch.
                    if (_OrderType == "Table Order")
                    {
                        Icon = "Dining";
                        IconColor = "#FF0079FF";
                    }
                    else if (_OrderType == "Home Delivery")
                    {
                        Icon = "DeliveryDining";
                        IconColor = "#FFE6E800";
                    }
                    else if (_OrderType == "Take Away")
                    {
                        Icon = "Shopping";
                        IconColor = "#FFE86A00";
                    }else if(_OrderType == "Online Order")
                    {
                        Icon = "Cart";
                        IconColor = "#FF21B6F5";
                    }
                    else
                    {
                        Icon = "None";
                        IconColor = "Transparent";
                    }
                    OnPropertyChanged("OrderType");
                }
            }

            public string TableNo { get; set; } = "";
            public string deliveryboy { get; set; } = "";


            public string Icon { get; set; } = "None";
            public string IconColor { get; set; } = "Transparent";




            /// <summary>
            /// Backs ButtonEnable; the getter as well as the setter can change it.
            /// </summary>
            private bool _ButtonEnable = true;

            public bool ButtonEnable
            {

                // A read that finds the button off schedules a task that turns it back on after
                // 2.5 seconds and raises the notice; every such read schedules another task, and
                // the read itself still returns false.
                get
                {
                    if (!_ButtonEnable)
                    {
                        Task.Delay(2500).ContinueWith(t =>
                        {
                            _ButtonEnable = true;
                            OnPropertyChanged("ButtonEnable");
                        });
                    }
                    return _ButtonEnable;
                }
                set
                {
                    if (_ButtonEnable == value) { return; }
                    _ButtonEnable = value; OnPropertyChanged("ButtonEnable");
                }
            }

            /// <summary>
            /// Resets the bill for reuse rather than freeing anything; ButtonEnable goes through
            /// its setter, so it raises a notice only if it was off.
            /// </summary>
            public void Dispose()
            {
                InvoiceNo = "";
                CustomerName = "";
                Biller = "";
                Qty = 0;
                items = 0;
                Total = 0;
                OrderType = "";
                TableNo = "";
                deliveryboy = "";
                Date = "";
                Time = "";
                invvvtxt = "";
                Icon = "None";
                IconColor = "Transparent";
                ButtonEnable = true;
            }

            public UnpaidBills ShallowCopy()
            {
                // MemberwiseClone copies every field, including the PropertyChanged backing field,
                // so the copy starts with the same subscribers as the original.
                return (UnpaidBills)this.MemberwiseClone();
            }

            public UnpaidBills()
            {

            }
        
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }

            public double Qty { get; set; } = 0;

            public double items { get; set; } = 0;

            public double Total { get; set; } = 0;
}

        public class salesItemsPreview : IDisposable
        {
            public string slno { get; set; } = "";
            public string Item { get; set; } = "";
            public string UID { get; set; } = "";
            public string Alias { get; set; } = "";
            public string Desc { get; set; } = "";
            public string Tax { get; set; } = "";
            public string TaxAmd { get; set; } = "";
            public string Disc { get; set; } = "";
            public string Price { get; set; } = "";
            public string Total { get; set; } = "";
            public string ttlmbr { get; set; } = "";
            public string male { get; set; } = "";
            public string female { get; set; } = "";

            public SalesMoreDetails moreDetails { get; set; } = new SalesMoreDetails();

            public salesItemsPreview ShallowCopy()
            {
                var shll = (salesItemsPreview)this.MemberwiseClone();
                // The details object is copied as well, so the copy does not share the original's
                // SalesMoreDetails instance.
                shll.moreDetails = this.moreDetails.ShallowCopy();
                return shll;
            }

            public void Dispose()
            {
                slno = "";
                Item = "";
                UID = "";
                Alias = "";
                Desc = "";
                Tax = "";
                TaxAmd = "";
                Disc = "";
                ttlmbr = "";
                male = "";
                female = "";
                Price = "";
                Total = "";
                // If this instance came from ShallowCopy, its details object is its own, so this
                // reset does not reach the original's.
                moreDetails.Dispose();
            }
        }

        public class CustomBillmodeConverter : Newtonsoft.Json.JsonConverter<BillMode>
        {
            public override BillMode ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, BillMode existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
            {

                // A token without a value, such as JSON null, reads as Unknown instead of failing.
                if (reader.Value == null)
                {
                    return BillMode.Unknown;
                }
                if (reader.Value.GetType() == typeof(BillMode))
                {
                    return (BillMode)reader.Value;
                }
                else if (reader.Value.GetType() == typeof(string))
                {
                    // Enum.TryParse matches member names case-sensitively and also accepts numeric
                    // text; any text it rejects becomes Unknown.
                    if (!Enum.TryParse((string)reader.Value, out BillMode billMode))
                    {
                        billMode = BillMode.Unknown;
                    }
                    return billMode;
                }
                else if (reader.Value.GetType() == typeof(int) || reader.Value.GetType() == typeof(long))
                {
                    // Json.NET reports JSON integers as long, and Enum.ToObject converts any
                    // number without checking, so a value with no matching member still comes
                    // through as that number.
                    return (BillMode)Enum.ToObject(typeof(BillMode), reader.Value);
                }

                // Any other token type, such as a float or a boolean, becomes Unknown.
                return BillMode.Unknown;
            }

            public override void WriteJson(Newtonsoft.Json.JsonWriter writer, BillMode value, Newtonsoft.Json.JsonSerializer serializer)
            {
                writer.WriteValue(value);
            }
        }
        public class InvoiceDataQtyUnits
        {
            public string UoM { get; set; } = "";
            public double SPrice { get; set; } = 0;
            public double Conv { get; set; } = 1;
            public double Cost { get; set; } = 0;
            public string Barcode { get; set; } = "";
            public bool IsUoM { get; set; } = false;


            public InvoiceDataQtyUnits ShallowCopy()
            {
                return (InvoiceDataQtyUnits)this.MemberwiseClone();
            }
        }


        public class InvoiceDataQtySplit : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public int slno { get; set; } = 0;
            public string groupName { get; set; } = "";

            private bool _AddToSplit = false;
            public bool AddToSplit
            {
                get { return _AddToSplit; }
                set
                {
                    if (_AddToSplit == value) { return; }
                    // Raises the notice only on a real change, so setting the same value again
                    // does not trigger bound handlers.
                    _AddToSplit = value; OnPropertyChanged("AddToSplit");
                }
            }


            public InvoiceDataQtySplit ShallowCopy()
            {
                return (InvoiceDataQtySplit)this.MemberwiseClone();
            }
        }
    }
}
