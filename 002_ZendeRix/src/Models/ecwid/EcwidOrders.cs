/*
 * Defines the data shapes for store orders and a separate tree of objects that announce their own
 * changes, all nested inside EcwidOrders. The order classes are plain get/set types. ecwidOrder is
 * a paged wrapper whose items list holds Item objects, and Item links out to the address,
 * shipping, payment, invoice, option and translation classes further down. The Nordatia classes
 * start at NordatiaMainModel, which holds one NordatiaInfo and a collection of NordatiaItem. Each
 * NordatiaItem has a NordatiaRequest (headers, body, url) and a list of responses, and a body's
 * NordatiaRow carries contact, address and item lines. Every Nordatia setter stores the new value
 * and raises PropertyChanged only when it differs from the old one, and no method here copies
 * values between the order classes and the Nordatia classes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models.ecwid
{
    /// <summary>
    /// EcwidOrders has no data of its own and only groups the nested types under one name, such as
    /// EcwidOrders.Item. C# nested types need no outer instance, so each can be created on its own.
    /// </summary>
    public class EcwidOrders
    {
        /// <summary>
        /// The constructor does no work, and an EcwidOrders instance is not needed to use any
        /// nested class.
        /// </summary>
        public EcwidOrders()
        {

        }
        /// <summary>
        /// Card and customer identifiers attached to an Item through additionalInfo. Every value is
        /// a string, including the expiration month and year and the live-mode flag, so numeric or
        /// boolean checks need parsing first.
        /// </summary>
        public class AdditionalInfo
        {
            public string google_customer_id { get; set; }
            public string creditCardExpirationMonth { get; set; }
            public string stripeFingerprint { get; set; }
            public string creditCardExpirationYear { get; set; }
            public string stripeCardId { get; set; }
            public string stripeCreditCardBrand { get; set; }
            public string stripeCreditCardLast4Digit { get; set; }
            public string creditCard { get; set; }
            public string stripeCustomerId { get; set; }
            /// <summary>
            /// stripeLiveMode is text, so a test such as comparing with "true" is case-sensitive
            /// and will not match "True".
            /// </summary>
            public string stripeLiveMode { get; set; }
        }

        /// <summary>
        /// Holds only a CVV message string, reached from Item.creditCardStatus.
        /// </summary>
        public class CreditCardStatus
        {
            public string cvvMessage { get; set; }
        }

        /// <summary>
        /// Package measurements referenced by Item.dimensions; the int fields cannot hold
        /// fractions, so a value such as 2.5 has no exact place here.
        /// </summary>
        public class Dimensions
        {
            public int length { get; set; }
            public int width { get; set; }
            public int height { get; set; }
        }

        /// <summary>
        /// Fixed-key extras referenced by Item.extraFields. Item.orderExtraFields is a list of
        /// id/value/title records, but this class has exactly four named properties, so any other
        /// key has nowhere to go.
        /// </summary>
        public class ExtraFields
        {
            public string kliken_vid { get; set; }
            public string ecwid_order_pickup_time { get; set; }
            public string sale_source { get; set; }
            public string marketing_campaign { get; set; }
        }

        /// <summary>
        /// Handling fee with and without tax. The taxes list is untyped object, so its elements
        /// must be inspected or cast at runtime.
        /// </summary>
        public class HandlingFee
        {
            public string name { get; set; }
            /// <summary>
            /// value and valueWithoutTax are stored independently, and neither is recomputed from
            /// the other or from taxes.
            /// </summary>
            public double value { get; set; }
            public double valueWithoutTax { get; set; }
            public List<object> taxes { get; set; }
        }

        /// <summary>
        /// Invoice record listed in Item.invoices. internalId is numeric while id is a string, and
        /// created is plain text rather than a date type, so ordering by created compares
        /// characters.
        /// </summary>
        public class Invoice
        {
            public int internalId { get; set; }
            public string id { get; set; }
            public string created { get; set; }
            public string link { get; set; }
            public string type { get; set; }
        }

        /// <summary>
        /// Item serves two levels at once. ecwidOrder.items holds Item objects that carry order
        /// fields such as orderNumber, paymentStatus and shippingPerson, and each of those has its
        /// own items list of Item objects that carry line fields such as sku, quantity and price.
        /// Because one class covers both levels, a field absent at a level keeps its default:
        /// quantity is 0 on an order object and orderNumber is 0 on a line. Code walking the data
        /// must know which level it holds.
        /// </summary>
        public class Item
        {
            public string id { get; set; }
            /// <summary>
            /// refundedAmount is stored beside total and is not subtracted from it here, so a net
            /// figure must be worked out by the reader.
            /// </summary>
            public double refundedAmount { get; set; }
            public double subtotal { get; set; }
            public double subtotalWithoutTax { get; set; }
            public double total { get; set; }
            public double totalWithoutTax { get; set; }
            public int giftCardRedemption { get; set; }
            public double totalBeforeGiftCardRedemption { get; set; }
            public bool giftCardDoubleSpending { get; set; }
            /// <summary>
            /// Only email is annotated string?, but no string property in this class has an
            /// initializer, so all of them are null at runtime until assigned.
            /// </summary>
            public string? email { get; set; }
            public string paymentMethod { get; set; }
            public double tax { get; set; }
            public bool customerTaxExempt { get; set; }
            public string customerTaxId { get; set; }
            public bool customerTaxIdValid { get; set; }
            public string b2b_b2c { get; set; }
            public bool reversedTaxApplied { get; set; }
            public bool customerRequestedInvoice { get; set; }
            public string customerFiscalCode { get; set; }
            public string electronicInvoicePecEmail { get; set; }
            public string electronicInvoiceSdiCode { get; set; }
            public string ipAddress { get; set; }
            public double couponDiscount { get; set; }
            public string paymentStatus { get; set; }
            public string fulfillmentStatus { get; set; }
            /// <summary>
            /// orderNumber is an int while vendorOrderNumber is a string, so comparing the two
            /// needs a conversion.
            /// </summary>
            public int orderNumber { get; set; }
            public string vendorOrderNumber { get; set; }
            public string publicUid { get; set; }
            public string refererUrl { get; set; }
            public string orderComments { get; set; }
            public double volumeDiscount { get; set; }
            public int customerId { get; set; }
            public double membershipBasedDiscount { get; set; }
            public double totalAndMembershipBasedDiscount { get; set; }
            /// <summary>
            /// This and the other List&lt;object&gt; members (refunds, predictedPackage, shipments,
            /// taxesOnShipping, customDiscount, taxes, discounts) have untyped elements that must
            /// be cast or inspected at runtime. No property here creates its list, so each list is
            /// null until assigned.
            /// </summary>
            public List<object> customSurcharges { get; set; }
            public double discount { get; set; }
            public double usdTotal { get; set; }
            public string globalReferer { get; set; }
            /// <summary>
            /// createDate and updateDate are plain strings. The int createTimestamp and
            /// updateTimestamp fields are separate values that nothing in this class derives from
            /// them or keeps in step with them.
            /// </summary>
            public string createDate { get; set; }
            public string updateDate { get; set; }
            public int createTimestamp { get; set; }
            public int updateTimestamp { get; set; }
            /// <summary>
            /// items refers back to Item itself, so the type allows any depth of nesting, and the
            /// data decides how many levels are filled. A line-level Item also has an items
            /// property.
            /// </summary>
            public List<Item> items { get; set; }
            public List<object> refunds { get; set; }
            /// <summary>
            /// shippingPerson, shippingOption and the other object-typed members start null, so
            /// callers must check them before reading fields such as shippingPerson.name.
            /// </summary>
            public ShippingPerson shippingPerson { get; set; }
            public ShippingOption shippingOption { get; set; }
            public List<object> predictedPackage { get; set; }
            public List<object> shipments { get; set; }
            public AdditionalInfo additionalInfo { get; set; }
            public PaymentParams paymentParams { get; set; }
            public ExtraFields extraFields { get; set; }
            public List<OrderExtraField> orderExtraFields { get; set; }
            public bool hidden { get; set; }
            public List<object> taxesOnShipping { get; set; }
            public bool acceptMarketing { get; set; }
            public bool disableAllCustomerNotifications { get; set; }
            public bool externalFulfillment { get; set; }
            public UtmData utmData { get; set; }
            public List<Invoice> invoices { get; set; }
            public bool pricesIncludeTax { get; set; }
            public List<object> customDiscount { get; set; }
            public string externalTransactionId { get; set; }
            public string externalTransactionUrl { get; set; }
            public string paymentModule { get; set; }
            public string paymentMessage { get; set; }
            public string pickupTime { get; set; }
            public CreditCardStatus creditCardStatus { get; set; }
            public HandlingFee handlingFee { get; set; }
            public string trackingNumber { get; set; }
            public int productId { get; set; }
            public int categoryId { get; set; }
            /// <summary>
            /// price, priceWithoutTax and productPrice are separate doubles. None is computed from
            /// another or from quantity, so for quantity 3 and price 4.0 the line amount must be
            /// read from total or worked out by the caller.
            /// </summary>
            public double price { get; set; }
            public double priceWithoutTax { get; set; }
            public double productPrice { get; set; }
            public string sku { get; set; }
            public int quantity { get; set; }
            public string shortDescription { get; set; }
            public ShortDescriptionTranslated shortDescriptionTranslated { get; set; }
            public double shipping { get; set; }
            public int quantityInStock { get; set; }
            public string name { get; set; }
            public NameTranslated nameTranslated { get; set; }
            public bool isShippingRequired { get; set; }
            public double weight { get; set; }
            public bool trackQuantity { get; set; }
            public bool fixedShippingRateOnly { get; set; }
            public string imageUrl { get; set; }
            public string smallThumbnailUrl { get; set; }
            public string hdThumbnailUrl { get; set; }
            /// <summary>
            /// fixedShippingRate is an int, while shippingOption.shippingRate is a double, so a
            /// fractional fixed rate cannot be held here.
            /// </summary>
            public int fixedShippingRate { get; set; }
            public bool digital { get; set; }
            public bool productAvailable { get; set; }
            public bool couponApplied { get; set; }
            public List<SelectedOption> selectedOptions { get; set; }
            public Dimensions dimensions { get; set; }
            public bool discountsAllowed { get; set; }
            public bool taxable { get; set; }
            public bool giftCard { get; set; }
            public bool isCustomerSetPrice { get; set; }
            /// <summary>
            /// combinationId is int?, so a missing combination stays null and can be told apart
            /// from id 0. productId and categoryId default to 0 and cannot make that distinction.
            /// </summary>
            public int? combinationId { get; set; }
            public List<object> taxes { get; set; }
            public List<object> discounts { get; set; }
        }

        /// <summary>
        /// Has exactly the two string properties ar and en, used by Item.nameTranslated and
        /// SelectedOption.nameTranslated. A key with any other name has no property to land in.
        /// </summary>
        public class NameTranslated
        {
            public string ar { get; set; }
            public string en { get; set; }
        }

        /// <summary>
        /// One entry of Item.orderExtraFields. orderBy is a string, so sorting by it orders text,
        /// and "10" comes before "9".
        /// </summary>
        public class OrderExtraField
        {
            public string id { get; set; }
            public string value { get; set; }
            public string customerInputType { get; set; }
            public string title { get; set; }
            public string orderDetailsDisplaySection { get; set; }
            public string orderBy { get; set; }
        }

        /// <summary>
        /// PaymentParams declares no properties, so an Item.paymentParams instance records only
        /// that an object is present and carries no values.
        /// </summary>
        public class PaymentParams
        {
        }
        /// <summary>
        /// Top of the change-notifying tree. info holds the descriptive fields and item holds the
        /// NordatiaItem entries. Like every Nordatia class below, each setter compares the new
        /// value with the backing field, stores it only if it differs, and then raises
        /// PropertyChanged with the property's name.
        /// </summary>
        public class NordatiaMainModel : INotifyPropertyChanged
        {

            /// <summary>
            /// These private backing fields are written only by the matching setters, so every
            /// stored change goes through the event.
            /// </summary>
            private NordatiaInfo _info;
            private ObservableCollection<NordatiaItem> _item;

            /// <summary>
            /// Listeners attach here. With no listener attached, PropertyChanged is null and the ?.
            /// in OnPropertyChanged skips the call.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// CallerMemberName would fill propertyName from the caller's name, but every setter
            /// passes nameof explicitly, so the raised name is exactly the property's declared
            /// spelling.
            /// </summary>
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public NordatiaInfo info
            {
                get
                {
                    return _info;
                }
                set
                {
                    // For a class type such as NordatiaInfo, != compares references. Assigning a
                    // different object with identical field values still raises the event, while
                    // assigning the same object again raises nothing.
                    if (_info != value)
                    {
                        _info = value;
                        OnPropertyChanged(nameof(info));
                    }
                }
            }
            public ObservableCollection<NordatiaItem> item
            {
                get
                {
                    return _item;
                }
                set
                {
                    // Replacing the collection raises PropertyChanged for item, but adding to or
                    // removing from the existing ObservableCollection does not. Those changes
                    // arrive only through the collection's own CollectionChanged event.
                    if (_item != value)
                    {
                        _item = value;
                        OnPropertyChanged(nameof(item));
                    }
                }
            }
        }
        /// <summary>
        /// One entry of NordatiaMainModel.item, holding a name, the request it describes and its
        /// responses.
        /// </summary>
        public class NordatiaItem : INotifyPropertyChanged
        {
            private string _name;
            public string name
            {
                get
                {
                    return _name;
                }
                set
                {
                    // For strings, != compares contents, so setting name to an equal string held
                    // in a separate instance raises no event.
                    if (_name != value)
                    {
                        _name = value;
                        OnPropertyChanged(nameof(name));
                    }
                }
            }

            private NordatiaRequest _request;
            /// <summary>
            /// response elements are typed dynamic, so member access on them is bound at runtime. A
            /// missing member fails only when the line using it runs, not at compile time.
            /// </summary>
            private ObservableCollection<dynamic> _response;

            public NordatiaRequest request
            {
                get
                {
                    return _request;
                }
                set
                {
                    if (_request != value)
                    {
                        // The field is written before the event is raised, so a handler that reads
                        // request inside its callback already sees the new value.
                        _request = value;
                        OnPropertyChanged(nameof(request));
                    }
                }
            }

            public ObservableCollection<dynamic> response
            {
                get
                {
                    return _response;
                }
                set
                {
                    if (_response != value)
                    {
                        _response = value;
                        OnPropertyChanged(nameof(response));
                    }
                }
            }
            /// <summary>
            /// Each Nordatia class declares its own event and OnPropertyChanged rather than sharing
            /// a base type, so a change to the notification pattern has to be repeated in every
            /// class.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// A request made of method, headers, body and url. body and url are their own
        /// change-notifying objects, so editing a field inside them raises events on those objects,
        /// not on NordatiaRequest.
        /// </summary>
        public class NordatiaRequest : INotifyPropertyChanged
        {
            private string _method;
            private ObservableCollection<NordatiaHeader> _header;
            private NordatiaBody _body;
            private NordatiaUrl _url;

            public string method
            {
                get
                {
                    return _method;
                }
                set
                {
                    // method is free text with no check against a set of verbs. The comparison is
                    // case-sensitive, so switching from "get" to "GET" counts as a change and
                    // raises PropertyChanged.
                    if (_method != value)
                    {
                        _method = value;
                        OnPropertyChanged(nameof(method));
                    }
                }
            }

            public ObservableCollection<NordatiaHeader> header
            {
                get
                {
                    return _header;
                }
                set
                {
                    if (_header != value)
                    {
                        _header = value;
                        // As with the other collections, only replacing header raises this event,
                        // and header entries added or removed later are reported by the collection
                        // itself.
                        OnPropertyChanged(nameof(header));
                    }
                }
            }

            public NordatiaBody body
            {
                get
                {
                    return _body;
                }
                set
                {
                    if (_body != value)
                    {
                        _body = value;
                        OnPropertyChanged(nameof(body));
                    }
                }
            }

            public NordatiaUrl url
            {
                get
                {
                    return _url;
                }
                set
                {
                    if (_url != value)
                    {
                        _url = value;
                        OnPropertyChanged(nameof(url));
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// One header entry with key, value, type and an optional disabled flag; nothing here
        /// checks keys for duplicates across a request's header list.
        /// </summary>
        public class NordatiaHeader : INotifyPropertyChanged
        {
            private string _key;
            private string _value;
            private string _type;
            private bool? _disabled;

            public string key
            {
                get
                {
                    return _key;
                }
                set
                {
                    if (_key != value)
                    {
                        _key = value;
                        OnPropertyChanged(nameof(key));
                    }
                }
            }

            public string value
            {
                get
                {
                    return _value;
                }
                set
                {
                    // Inside this setter, value names the incoming parameter rather than the
                    // property, so the test compares old and new text. nameof(value) still yields
                    // "value", which matches the property name.
                    if (_value != value)
                    {
                        _value = value;
                        OnPropertyChanged(nameof(value));
                    }
                }
            }

            public string type
            {
                get
                {
                    return _type;
                }
                set
                {
                    if (_type != value)
                    {
                        _type = value;
                        OnPropertyChanged(nameof(type));
                    }
                }
            }

            /// <summary>
            /// disabled is bool?, giving three states. != treats null and false as different, so
            /// going from null to false raises PropertyChanged, while null to null does not.
            /// </summary>
            public bool? disabled
            {
                get
                {
                    return _disabled;
                }
                set
                {
                    if (_disabled != value)
                    {
                        _disabled = value;
                        OnPropertyChanged(nameof(disabled));
                    }
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Body holding a mode string and a structured raw object. The two are set independently,
        /// and changing mode neither clears nor checks raw.
        /// </summary>
        public class NordatiaBody : INotifyPropertyChanged
        {

            private string _mode;
            private NordatiaRow _raw;

            public string mode
            {
                get
                {
                    return _mode;
                }
                set
                {
                    if (_mode != value)
                    {
                        _mode = value;
                        OnPropertyChanged(nameof(mode));
                    }
                }
            }

            /// <summary>
            /// raw holds a structured object, not a pre-serialized string. Its shape is whatever
            /// NordatiaRow serializes to.
            /// </summary>
            public NordatiaRow raw
            {
                get
                {
                    return _raw;
                }
                set
                {
                    // Reference comparison applies here too: editing fields of the current
                    // NordatiaRow raises that row's own events, not this raw event.
                    if (_raw != value)
                    {
                        _raw = value;
                        OnPropertyChanged(nameof(raw));
                    }
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Content row with contact fields, item lines, two addresses and two totals. subTotal and
        /// grandTotal are strings and are not computed from items, so replacing or editing items
        /// leaves them unchanged and whoever fills the row must set them to match.
        /// </summary>
        public class NordatiaRow : INotifyPropertyChanged
        {

            private string _email;
            private string _phone;
            private ObservableCollection<NordatiaItemModel> _items;
            /// <summary>
            /// Both address fields share the NordatiaAddressModel type. If the same instance is
            /// assigned to both, they are one object, and an edit through one shows through the
            /// other.
            /// </summary>
            private NordatiaAddressModel _billingAddress;
            private NordatiaAddressModel _shippingAddress;
            private string _subTotal;
            private string _grandTotal;

            public string email
            {
                get
                {
                    return _email;
                }
                set
                {
                    if (_email != value)
                    {
                        _email = value;
                        OnPropertyChanged(nameof(email));
                    }
                }
            }

            public string phone
            {
                get
                {
                    return _phone;
                }
                set
                {
                    if (_phone != value)
                    {
                        _phone = value;
                        OnPropertyChanged(nameof(phone));
                    }
                }
            }

            public ObservableCollection<NordatiaItemModel> items
            {
                get
                {
                    return _items;
                }
                set
                {
                    if (_items != value)
                    {
                        _items = value;
                        OnPropertyChanged(nameof(items));
                    }
                }
            }

            public NordatiaAddressModel billingAddress
            {
                get
                {
                    return _billingAddress;
                }
                set
                {
                    if (_billingAddress != value)
                    {
                        _billingAddress = value;
                        OnPropertyChanged(nameof(billingAddress));
                    }
                }
            }

            public NordatiaAddressModel shippingAddress
            {
                get
                {
                    return _shippingAddress;
                }
                set
                {
                    if (_shippingAddress != value)
                    {
                        _shippingAddress = value;
                        OnPropertyChanged(nameof(shippingAddress));
                    }
                }
            }

            /// <summary>
            /// Because the totals are text, sorting or summing them needs parsing first, and plain
            /// string ordering puts "100.00" before "20.00".
            /// </summary>
            public string subTotal
            {
                get
                {
                    return _subTotal;
                }
                set
                {
                    if (_subTotal != value)
                    {
                        _subTotal = value;
                        OnPropertyChanged(nameof(subTotal));
                    }
                }
            }

            public string grandTotal
            {
                get
                {
                    return _grandTotal;
                }
                set
                {
                    if (_grandTotal != value)
                    {
                        _grandTotal = value;
                        OnPropertyChanged(nameof(grandTotal));
                    }
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// One line of NordatiaRow.items. id and pelbevanProductId are ints, while quantity, price
        /// and total are strings. total is not derived from quantity times price here, so a line
        /// with quantity "2" and price "5.00" keeps whatever total was last set.
        /// </summary>
        public class NordatiaItemModel : INotifyPropertyChanged
        {

            private int _id;
            private int _pelbevanProductId;
            private string _quantity;
            private string _price;
            private string _total;

            public int id
            {
                get
                {
                    return _id;
                }
                set
                {
                    // A new instance already holds 0, so setting id to 0 raises no event, while
                    // the first assignment of any other number does.
                    if (_id != value)
                    {
                        _id = value;
                        OnPropertyChanged(nameof(id));
                    }
                }
            }

            public int pelbevanProductId
            {
                get
                {
                    return _pelbevanProductId;
                }
                set
                {
                    if (_pelbevanProductId != value)
                    {
                        _pelbevanProductId = value;
                        OnPropertyChanged(nameof(pelbevanProductId));
                    }
                }
            }

            public string quantity
            {
                get
                {
                    return _quantity;
                }
                set
                {
                    if (_quantity != value)
                    {
                        _quantity = value;
                        OnPropertyChanged(nameof(quantity));
                    }
                }
            }

            public string price
            {
                get
                {
                    return _price;
                }
                set
                {
                    if (_price != value)
                    {
                        _price = value;
                        OnPropertyChanged(nameof(price));
                    }
                }
            }

            public string total
            {
                get
                {
                    return _total;
                }
                set
                {
                    if (_total != value)
                    {
                        _total = value;
                        OnPropertyChanged(nameof(total));
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Address used for both billing and shipping in NordatiaRow. name, address and city are
        /// camelCase but PostCode is PascalCase, and the event reports "PostCode", so bindings and
        /// listeners must use that exact spelling.
        /// </summary>
        public class NordatiaAddressModel : INotifyPropertyChanged
        {

            private string _name;
            private string _address;
            private string _city;
            private string _postCode;

            public string name
            {
                get
                {
                    return _name;
                }
                set
                {
                    if (_name != value)
                    {
                        _name = value;
                        OnPropertyChanged(nameof(name));
                    }
                }
            }

            public string address
            {
                get
                {
                    return _address;
                }
                set
                {
                    if (_address != value)
                    {
                        _address = value;
                        OnPropertyChanged(nameof(address));
                    }
                }
            }

            public string city
            {
                get
                {
                    return _city;
                }
                set
                {
                    if (_city != value)
                    {
                        _city = value;
                        OnPropertyChanged(nameof(city));
                    }
                }
            }

            public string PostCode
            {
                get
                {
                    return _postCode;
                }
                set
                {
                    if (_postCode != value)
                    {
                        _postCode = value;
                        OnPropertyChanged(nameof(PostCode));
                    }
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// URL held in two forms: a raw string, plus Protocol, host and Path, where host and Path
        /// are lists of strings. Setting raw does not split it into the other parts, and setting
        /// the parts does not rebuild raw, so the caller keeps them consistent.
        /// </summary>
        public class NordatiaUrl : INotifyPropertyChanged
        {

            private string _raw;
            private string _protocol;
            private ObservableCollection<string> _host;
            private ObservableCollection<string> _path;

            public string raw
            {
                get
                {
                    return _raw;
                }
                set
                {
                    if (_raw != value)
                    {
                        _raw = value;
                        OnPropertyChanged(nameof(raw));
                    }
                }
            }

            public string Protocol
            {
                get
                {
                    return _protocol;
                }
                set
                {
                    if (_protocol != value)
                    {
                        _protocol = value;
                        OnPropertyChanged(nameof(Protocol));
                    }
                }
            }

            public ObservableCollection<string> host
            {
                get
                {
                    return _host;
                }
                set
                {
                    if (_host != value)
                    {
                        // Only replacing the host list raises this event, and edits to its strings
                        // inside the existing collection come through CollectionChanged instead.
                        _host = value;
                        OnPropertyChanged(nameof(host));
                    }
                }
            }

            public ObservableCollection<string> Path
            {
                get
                {
                    return _path;
                }
                set
                {
                    if (_path != value)
                    {
                        _path = value;
                        OnPropertyChanged(nameof(Path));
                    }
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Descriptive fields for NordatiaMainModel.info. postmanId is camelCase while Name,
        /// Schema, ExporterId and CollectionLink are PascalCase, and these exact spellings are the
        /// names PropertyChanged reports.
        /// </summary>
        public class NordatiaInfo : INotifyPropertyChanged
        {
            private string _postmanId;
            private string _name;
            private string _schema;
            private string _exporterId;
            private string _collectionLink;

            public string postmanId
            {
                get
                {
                    return _postmanId;
                }
                set
                {
                    if (_postmanId != value)
                    {
                        _postmanId = value;
                        OnPropertyChanged(nameof(postmanId));
                    }
                }
            }

            public string Name
            {
                get
                {
                    return _name;
                }
                set
                {
                    if (_name != value)
                    {
                        _name = value;
                        OnPropertyChanged(nameof(Name));
                    }
                }
            }

            public string Schema
            {
                get
                {
                    return _schema;
                }
                set
                {
                    if (_schema != value)
                    {
                        _schema = value;
                        OnPropertyChanged(nameof(Schema));
                    }
                }
            }

            public string ExporterId
            {
                get
                {
                    return _exporterId;
                }
                set
                {
                    if (_exporterId != value)
                    {
                        _exporterId = value;
                        OnPropertyChanged(nameof(ExporterId));
                    }
                }
            }

            public string CollectionLink
            {
                get
                {
                    return _collectionLink;
                }
                set
                {
                    if (_collectionLink != value)
                    {
                        _collectionLink = value;
                        OnPropertyChanged(nameof(CollectionLink));
                    }
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        /// <summary>
        /// Paged wrapper whose items list holds order-level Item objects alongside total, count,
        /// offset and limit as ints. Nothing here checks that count matches items.Count or that
        /// offset and limit agree with total.
        /// </summary>
        public class ecwidOrder
        {
            public int total { get; set; }
            public int count { get; set; }
            public int offset { get; set; }
            public int limit { get; set; }
            public List<Item> items { get; set; }
        }

        /// <summary>
        /// Option chosen on a product line through Item.selectedOptions. value holds one entry and
        /// valuesArray a list, each with its own translation object. selections is
        /// List&lt;Selection&gt;?, so code must check it for null before iterating.
        /// </summary>
        public class SelectedOption
        {
            public string name { get; set; }
            public NameTranslated nameTranslated { get; set; }
            public string value { get; set; }
            public ValueTranslated valueTranslated { get; set; }
            public List<string> valuesArray { get; set; }
            public ValuesArrayTranslated valuesArrayTranslated { get; set; }
            public List<Selection>? selections { get; set; }
            public string type { get; set; }
        }

        /// <summary>
        /// selectionModifier is an int and selectionModifierType a string. This class stores both
        /// without applying one to the other, and a fractional modifier cannot be held in the int.
        /// </summary>
        public class Selection
        {
            public string selectionTitle { get; set; }
            public int selectionModifier { get; set; }
            public string selectionModifierType { get; set; }
        }

        /// <summary>
        /// Chosen shipping method, with rates as doubles with and without tax. estimatedTransitTime
        /// is text rather than a number, so it cannot be added to a date without parsing.
        /// </summary>
        public class ShippingOption
        {
            public string shippingMethodId { get; set; }
            public string shippingMethodName { get; set; }
            public double shippingRate { get; set; }
            public double shippingRateWithoutTax { get; set; }
            public bool isPickup { get; set; }
            public string fulfillmentType { get; set; }
            public string estimatedTransitTime { get; set; }
            public string pickupInstruction { get; set; }
        }

        /// <summary>
        /// Recipient address and contact. name sits alongside firstName and lastName, and nothing
        /// here joins or splits them, so the three can disagree.
        /// </summary>
        public class ShippingPerson
        {
            public string name { get; set; }
            public string street { get; set; }
            public string city { get; set; }
            public string countryCode { get; set; }
            public string countryName { get; set; }
            public string postalCode { get; set; }
            public string stateOrProvinceCode { get; set; }
            public string stateOrProvinceName { get; set; }
            public string phone { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
        }

        /// <summary>
        /// Same shape as NameTranslated but a separate class, so an instance of one cannot be
        /// assigned where the other is expected.
        /// </summary>
        public class ShortDescriptionTranslated
        {
            public string ar { get; set; }
            public string en { get; set; }
        }

        /// <summary>
        /// source and campaign are annotated string? while medium is not. The annotation affects
        /// only compiler warnings, and all three start null.
        /// </summary>
        public class UtmData
        {
            public string? source { get; set; }
            public string? campaign { get; set; }
            public string medium { get; set; }
        }

        /// <summary>
        /// One list of strings per key ar and en, used for SelectedOption.valuesArrayTranslated.
        /// Either list may be null independently of the other.
        /// </summary>
        public class ValuesArrayTranslated
        {
            public List<string> ar { get; set; }
            public List<string> en { get; set; }
        }

        /// <summary>
        /// Single-string counterpart used for SelectedOption.valueTranslated, with the same two
        /// keys as the list form above.
        /// </summary>
        public class ValueTranslated
        {
            public string ar { get; set; }
            public string en { get; set; }
        }
    }
}
