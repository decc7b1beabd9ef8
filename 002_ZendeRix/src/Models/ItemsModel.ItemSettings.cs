/*
 * Holds one on/off flag per item column, such as UID, barcode, prices and cess, plus a bulk
 * cascade switch, for a view to bind to. Each setter ignores a repeated value and otherwise raises
 * PropertyChanged with the property's own name through OnPropertyChanged. Dispose frees nothing:
 * it writes a fixed preset through the setters, so listeners hear about every flag it actually
 * changes. That preset is not the same as the field initializers, so a new instance and a disposed
 * one show different columns.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public class ItemSettings : IDisposable, INotifyPropertyChanged
        {
            /// <summary>
            /// Initial state: only UID, quantity in, supplier, VAT and buying price start on, and
            /// every other flag starts off until it is set.
            /// </summary>
            private bool _ShowUID = true;
            private bool _ShowBarcode;
            private bool _ShowName;
            private bool _ShowQuantityin = true;
            private bool _ShowNameAli;
            private bool _ShowSize;
            private bool _ShowCompany;
            private bool _ShowBrand;
            private bool _ShowSupplier = true;
            private bool _ShowDescri;
            private bool _ShowCategory;
            private bool _ShowMain;
            private bool _ShowSub;
            private bool _ShowVAT = true;
            private bool _ShowBuyingPrice = true;
            private bool _ShowBuyingPriceIncCess;
            private bool _ShowSellingPrice;
            private bool _ShowSellingPriceIncCess;
            private bool _ShowMRP;
            private bool _ShowArticleNo;
            private bool _ShowPart;
            private bool _ShowColour;
            /// <summary>
            /// Backing field for Shownick; the field and property names differ, so a search for one
            /// name will not find the other.
            /// </summary>
            private bool _Shownickt;
            private bool _ShowCess;
            /// <summary>
            /// Backs EnableBulkCascade, which starts off and is switched off again by Dispose.
            /// </summary>
            private bool _enableBulkCascade;

            /// <summary>
            /// Raised once per effective change with the changed property's name; no event fires
            /// when a setter receives the current value.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// CallerMemberName fills in the calling property's name, so setters call this with no
            /// argument. Called from a method, it would report that method's name unless a name is
            /// passed.
            /// </summary>
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Starts on, and Dispose keeps it on.
            /// </summary>
            public bool ShowUID
            {
                get => _ShowUID;
                set
                {
                    // The equality guard stops a binding that writes back the same value from
                    // raising a redundant notification.
                    if (_ShowUID == value) return;
                    _ShowUID = value;

                    OnPropertyChanged();
                }
            }
            public bool ShowBarcode
            {
                get => _ShowBarcode;
                set
                {
                    if (_ShowBarcode == value) return;
                    _ShowBarcode = value;

                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// Starts off, but Dispose turns it on; this is one of the flags where the reset preset
            /// departs from the initial state.
            /// </summary>
            public bool ShowName
            {
                get => _ShowName;
                set
                {
                    if (_ShowName == value) return;
                    _ShowName = value;

                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// Starts on, and Dispose keeps it on.
            /// </summary>
            public bool ShowQuantityin
            {
                get => _ShowQuantityin;
                set
                {
                    if (_ShowQuantityin == value) return;
                    _ShowQuantityin = value;

                    OnPropertyChanged();
                }
            }

            public bool ShowNameAli
            {
                get => _ShowNameAli;
                set
                {
                    if (_ShowNameAli == value) return;
                    _ShowNameAli = value;

                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Starts off, but Dispose turns it on.
            /// </summary>
            public bool ShowSize
            {
                get => _ShowSize;
                set
                {
                    if (_ShowSize == value) return;
                    _ShowSize = value;

                    OnPropertyChanged();
                }
            }
            public bool ShowCompany
            {
                get => _ShowCompany;
                set
                {
                    if (_ShowCompany == value) return;
                    _ShowCompany = value;

                    OnPropertyChanged();
                }
            }
            public bool ShowBrand
            {
                get => _ShowBrand;
                set
                {
                    if (_ShowBrand == value) return;
                    _ShowBrand = value;

                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// Starts on, but Dispose turns it off.
            /// </summary>
            public bool ShowSupplier
            {
                get => _ShowSupplier;
                set
                {
                    if (_ShowSupplier == value) return;
                    _ShowSupplier = value;

                    OnPropertyChanged();
                }
            }
            public bool ShowDescri
            {
                get => _ShowDescri;
                set
                {
                    if (_ShowDescri == value) return;
                    _ShowDescri = value;

                    OnPropertyChanged();
                }
            }
            public bool ShowCategory
            {
                get => _ShowCategory;
                set
                {
                    if (_ShowCategory == value) return;
                    _ShowCategory = value;

                    OnPropertyChanged();
                }
            }
            public bool ShowMain
            {
                get => _ShowMain;
                set
                {
                    if (_ShowMain == value) return;
                    _ShowMain = value;

                    OnPropertyChanged();
                }
            }
            public bool ShowSub
            {
                get => _ShowSub;
                set
                {
                    if (_ShowSub == value) return;
                    _ShowSub = value;

                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Starts on and stays on after Dispose, together with UID, name, quantity in and size.
            /// </summary>
            public bool ShowVAT
            {
                get => _ShowVAT;
                set
                {
                    if (_ShowVAT == value) return;
                    _ShowVAT = value;

                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// Starts on, but Dispose turns it off.
            /// </summary>
            public bool ShowBuyingPrice
            {
                get => _ShowBuyingPrice;
                set
                {
                    if (_ShowBuyingPrice == value) return;
                    _ShowBuyingPrice = value;

                    OnPropertyChanged();
                }
            }


            public bool ShowBuyingPriceIncCess
            {
                get => _ShowBuyingPriceIncCess;
                set
                {
                    if (_ShowBuyingPriceIncCess == value) return;
                    _ShowBuyingPriceIncCess = value;

                    OnPropertyChanged();
                }
            }

            public bool ShowSellingPrice
            {
                get => _ShowSellingPrice;
                set
                {
                    if (_ShowSellingPrice == value) return;
                    _ShowSellingPrice = value;

                    OnPropertyChanged();
                }
            }

            public bool ShowSellingPriceIncCess
            {
                get => _ShowSellingPriceIncCess;
                set
                {
                    if (_ShowSellingPriceIncCess == value) return;
                    _ShowSellingPriceIncCess = value;

                    OnPropertyChanged();
                }
            }

            public bool ShowMRP
            {
                get => _ShowMRP;
                set
                {
                    if (_ShowMRP == value) return;
                    _ShowMRP = value;

                    OnPropertyChanged();
                }
            }
            public bool ShowArticleNo
            {
                get => _ShowArticleNo;
                set
                {
                    if (_ShowArticleNo == value) return;
                    _ShowArticleNo = value;

                    OnPropertyChanged();
                }
            }
            public bool ShowPart
            {
                get => _ShowPart;
                set
                {
                    if (_ShowPart == value) return;
                    _ShowPart = value;

                    OnPropertyChanged();
                }
            }
            public bool ShowColour
            {
                get => _ShowColour;
                set
                {
                    if (_ShowColour == value) return;
                    _ShowColour = value;

                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// The public name Shownick reads and writes _Shownickt.
            /// </summary>
            public bool Shownick
            {
                get => _Shownickt;
                set
                {
                    if (_Shownickt == value) return;
                    _Shownickt = value;

                    OnPropertyChanged();
                }
            }

            public bool ShowCess
            {
                get => _ShowCess;
                set
                {
                    if (_ShowCess == value) return;
                    _ShowCess = value;

                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Same guard-then-notify pattern as the column flags, written on one line.
            /// </summary>
            public bool EnableBulkCascade
            {
                get => _enableBulkCascade;
                set { if (_enableBulkCascade == value) return; _enableBulkCascade = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// Example: on a fresh instance, Dispose raises notices for ShowName and ShowSize (off
            /// to on) and for ShowSupplier and ShowBuyingPrice (on to off). ShowUID, ShowQuantityin
            /// and ShowVAT are already true and the rest already false, so no notice fires for
            /// them.
            /// </summary>
            public void Dispose()
            {
                // The setters are used instead of the fields so that bound views see each reset.
                this.ShowUID = true;
                this.ShowBarcode = false;
                this.ShowName = true;
                this.ShowQuantityin = true;
                this.ShowNameAli = false;
                this.ShowSize = true;
                this.ShowCompany = false;
                this.ShowBrand = false;
                this.ShowSupplier = false;
                this.ShowDescri = false;
                this.ShowCategory = false;
                this.ShowMain = false;
                this.ShowSub = false;

                // Among the price-related flags, only VAT is left on.
                this.ShowVAT = true;
                this.ShowBuyingPrice = false;
                this.ShowBuyingPriceIncCess = false;
                this.ShowSellingPrice = false;
                this.ShowSellingPriceIncCess = false;
                this.ShowMRP = false;
                this.ShowArticleNo = false;
                // Shownick is the one column flag not listed here, so it survives a reset
                // unchanged.
                this.ShowCess = false;
                this.ShowPart = false;
                this.ShowColour = false;
                this.EnableBulkCascade = false;
            }
        }
    }
}
