/*
 * Plain data classes that mirror two JSON shapes: a single order, whose types sit inside
 * Singleorder, and a paged product list, whose types sit inside products. None of the classes has
 * behaviour. Each is only public auto-properties, filled by whatever code builds or deserializes
 * them and read by the rest of the program. Several nested names repeat across the two containers
 * (Item, Dimensions, NameTranslated, ValueTranslated), so outside code must qualify them, as
 * Singleorder.Item or products.Item, and the pairs are separate types with no conversion between
 * them. When a value is unset, value-typed properties read 0 or false and reference-typed ones,
 * every list included, read null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ZendeRix.Models
{
    namespace ecwid
    {
        /// <summary>
        /// Serves only as a container for the order types and has no members of its own. Its root
        /// type SingleOrder differs from this container's name only by letter case, which C#
        /// accepts because identifiers are case-sensitive.
        /// </summary>
        public class Singleorder
        {
            public class AdditionalInfo
            {
                public string google_customer_id { get; set; }
            }

            /// <summary>
            /// Three whole-number measures for an order line. products.Dimensions has the same
            /// shape but is a distinct type, so a value of one cannot be assigned to the other.
            /// </summary>
            public class Dimensions
            {
                public int length { get; set; }
                public int width { get; set; }
                public int height { get; set; }
            }

            public class ExtraFields
            {
                public string kliken_vid { get; set; }
            }

            /// <summary>
            /// Carries two identifiers, internalId as an int and id as text, and keeps both. The
            /// created value is stored as text and nothing here parses it.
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
            /// One line of an order, listed in SingleOrder.items. The prices (price,
            /// priceWithoutTax, productPrice) and tax are independent doubles that nothing here
            /// derives from one another. quantity has no initializer, so an instance built without
            /// it reads 0, unlike products.Item, whose quantity starts at 1.
            /// </summary>
            public class Item
            {
                public int id { get; set; }
                public int productId { get; set; }
                public int categoryId { get; set; }
                public double price { get; set; }
                public double priceWithoutTax { get; set; }
                public double productPrice { get; set; }
                public string sku { get; set; }
                public int quantity { get; set; }
                public string shortDescription { get; set; }
                /// <summary>
                /// The translation classes hold only ar and en strings. A translation in any other
                /// language has no property to receive it.
                /// </summary>
                public ShortDescriptionTranslated shortDescriptionTranslated { get; set; }
                public double tax { get; set; }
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
                /// This is a double here, while products.Item.fixedShippingRate is an int, so
                /// copying from an order line to a product needs an explicit conversion.
                /// </summary>
                public double fixedShippingRate { get; set; }
                public bool digital { get; set; }
                public bool productAvailable { get; set; }
                public bool couponApplied { get; set; }
                /// <summary>
                /// Null, not empty, when the option list was never set, so callers that loop over
                /// it must check for null first.
                /// </summary>
                public List<SelectedOption> selectedOptions { get; set; }
                public int combinationId { get; set; }
                public Dimensions dimensions { get; set; }
                public bool discountsAllowed { get; set; }
                public bool taxable { get; set; }
                public bool giftCard { get; set; }
                public bool isCustomerSetPrice { get; set; }
            }

            /// <summary>
            /// Shared by Item.nameTranslated and SelectedOption.nameTranslated within this
            /// container. products has its own NameTranslated with the same two fields.
            /// </summary>
            public class NameTranslated
            {
                public string ar { get; set; }
                public string en { get; set; }
            }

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
            /// Has no properties, so an instance carries no data. Anything under this key in the
            /// source has nowhere to be stored.
            /// </summary>
            public class PaymentParams
            {
            }

            /// <summary>
            /// Root of one order. Amounts such as subtotal, tax, couponDiscount, discount and total
            /// are each stored as given. No property computes one from another, so they agree only
            /// as far as the source data does.
            /// </summary>
            public class SingleOrder
            {
                public string id { get; set; }
                public double refundedAmount { get; set; }
                public double subtotal { get; set; }
                public double subtotalWithoutTax { get; set; }
                public double total { get; set; }
                public double totalWithoutTax { get; set; }
                public double giftCardRedemption { get; set; }
                public double totalBeforeGiftCardRedemption { get; set; }
                public bool giftCardDoubleSpending { get; set; }
                public string email { get; set; }
                public string externalTransactionId { get; set; }
                public string externalTransactionUrl { get; set; }
                public string paymentModule { get; set; }
                public string paymentMethod { get; set; }
                public double tax { get; set; }
                public bool customerTaxExempt { get; set; }
                public string customerTaxId { get; set; }
                public bool customerTaxIdValid { get; set; }
                /// <summary>
                /// Kept as free text. No enum or check limits it to particular values.
                /// </summary>
                public string b2b_b2c { get; set; }
                public bool reversedTaxApplied { get; set; }
                public bool customerRequestedInvoice { get; set; }
                public string customerFiscalCode { get; set; }
                public string electronicInvoicePecEmail { get; set; }
                public string electronicInvoiceSdiCode { get; set; }
                public string ipAddress { get; set; }
                public double couponDiscount { get; set; }
                public string paymentStatus { get; set; }
                public string paymentMessage { get; set; }
                public string fulfillmentStatus { get; set; }
                /// <summary>
                /// orderNumber is an int while id is a string. Both are stored side by side and
                /// nothing here ties one to the other.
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
                /// The lists typed as object hold whatever elements the filler supplies. Under
                /// Newtonsoft.Json deserialization each element becomes a generic JSON token (for
                /// example a JObject), not a typed class, so readers must inspect it dynamically.
                /// </summary>
                public List<object> customDiscount { get; set; }
                public List<object> customSurcharges { get; set; }
                public double discount { get; set; }
                public double usdTotal { get; set; }
                public string globalReferer { get; set; }
                /// <summary>
                /// Dates appear twice: as text in createDate and updateDate, and as ints in
                /// createTimestamp and updateTimestamp. Nothing parses the text or cross-checks it
                /// against the numbers.
                /// </summary>
                public string createDate { get; set; }
                public string updateDate { get; set; }
                /// <summary>
                /// An int holds at most 2,147,483,647, so any larger count must be stored elsewhere
                /// or the type widened.
                /// </summary>
                public int createTimestamp { get; set; }
                public int updateTimestamp { get; set; }
                /// <summary>
                /// The order's lines. This is null when the key is absent, and it is the only place
                /// the order links to its Item entries.
                /// </summary>
                public List<Item> items { get; set; }
                public List<object> refunds { get; set; }
                /// <summary>
                /// A single nested object, so an order with no shipping data leaves it null. Code
                /// that reads fields such as city must check for that first.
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
                /// <summary>
                /// Each Invoice here carries both an int internalId and a string id.
                /// </summary>
                public List<Invoice> invoices { get; set; }
                public bool pricesIncludeTax { get; set; }
            }

            /// <summary>
            /// Holds the chosen value both as a single string and as valuesArray. Both are stored
            /// as received, and neither is built from the other.
            /// </summary>
            public class SelectedOption
            {
                public string name { get; set; }
                public NameTranslated nameTranslated { get; set; }
                public string value { get; set; }
                public ValueTranslated valueTranslated { get; set; }
                public List<string> valuesArray { get; set; }
                public List<Selection> selections { get; set; }
                public string type { get; set; }
            }

            /// <summary>
            /// selectionModifier is an int here, while the matching products.Choice.priceModifier
            /// is a double, so a fractional modifier fits only the product-side type.
            /// </summary>
            public class Selection
            {
                public string selectionTitle { get; set; }
                public int selectionModifier { get; set; }
                public string selectionModifierType { get; set; }
            }

            /// <summary>
            /// Rates with and without tax are stored separately and are not computed from each
            /// other.
            /// </summary>
            public class ShippingOption
            {
                public string shippingMethodId { get; set; }
                public string shippingMethodName { get; set; }
                public double shippingRate { get; set; }
                public double shippingRateWithoutTax { get; set; }
                public bool isPickup { get; set; }
                public string fulfillmentType { get; set; }
            }

            /// <summary>
            /// Keeps name alongside firstName and lastName. None is derived from the others, so
            /// they can differ.
            /// </summary>
            public class ShippingPerson
            {
                public string name { get; set; }
                public string firstName { get; set; }
                public string lastName { get; set; }
                public string street { get; set; }
                public string city { get; set; }
                public string countryCode { get; set; }
                public string countryName { get; set; }
                public string postalCode { get; set; }
                public string stateOrProvinceCode { get; set; }
                public string stateOrProvinceName { get; set; }
                public string phone { get; set; }
            }

            /// <summary>
            /// Same two-field shape as NameTranslated and ValueTranslated, kept as a separate type.
            /// </summary>
            public class ShortDescriptionTranslated
            {
                public string ar { get; set; }
                public string en { get; set; }
            }

            /// <summary>
            /// Both fields are plain strings and null when absent.
            /// </summary>
            public class UtmData
            {
                public string source { get; set; }
                public string campaign { get; set; }
            }

            public class ValueTranslated
            {
                public string ar { get; set; }
                public string en { get; set; }
            }


        }

        /// <summary>
        /// Container for the product-list types. Its paged root is the class with total, count,
        /// offset and limit further down, whose items are this container's Item.
        /// </summary>
        public class products
        {
            /// <summary>
            /// A product attribute. show and type are strings with no restriction on their values.
            /// </summary>
            public class Attribute
            {
                public int id { get; set; }
                public string name { get; set; }
                public NameTranslated nameTranslated { get; set; }
                public string value { get; set; }
                public ValueTranslated valueTranslated { get; set; }
                public string show { get; set; }
                public string type { get; set; }
            }

            /// <summary>
            /// Pairs a colour with a homogeneity flag. Item, Combination and GalleryImage all reuse
            /// it.
            /// </summary>
            public class BorderInfo
            {
                public DominatingColor dominatingColor { get; set; }
                public bool homogeneity { get; set; }
            }

            /// <summary>
            /// Only an id and an enabled flag. Item keeps both this list and a separate categoryIds
            /// list, and nothing keeps the two in step.
            /// </summary>
            public class Category
            {
                public int id { get; set; }
                public bool enabled { get; set; }
            }

            /// <summary>
            /// One selectable choice within an Option. priceModifier is a double and
            /// priceModifierType is free text.
            /// </summary>
            public class Choice
            {
                public string text { get; set; }
                public TextTranslated textTranslated { get; set; }
                public double priceModifier { get; set; }
                public string priceModifierType { get; set; }
            }

            /// <summary>
            /// One variant of a product, listed in Item.combinations. Its attributes are a list of
            /// object, unlike Item.attributes, which is typed as Attribute.
            /// </summary>
            public class Combination
            {
                public int id { get; set; }
                public int combinationNumber { get; set; }
                public List<Option> options { get; set; }
                public bool inStock { get; set; }
                public bool unlimited { get; set; }
                public bool isShippingRequired { get; set; }
                public double weight { get; set; }
                public int warningLimit { get; set; }
                public List<object> attributes { get; set; }
                public double defaultDisplayedPrice { get; set; }
                public string defaultDisplayedPriceFormatted { get; set; }
                public Dimensions dimensions { get; set; }
                public int volume { get; set; }
                public string outOfStockVisibilityBehaviour { get; set; }
                public string smallThumbnailUrl { get; set; }
                public string hdThumbnailUrl { get; set; }
                public string thumbnailUrl { get; set; }
                public string imageUrl { get; set; }
                public string originalImageUrl { get; set; }
                public BorderInfo borderInfo { get; set; }
                public string sku { get; set; }
                /// <summary>
                /// quantity and price are nullable, so a value the source omits or sends as null
                /// stays null and can be told apart from 0. weight and warningLimit are not
                /// nullable, so they read 0 when unset.
                /// </summary>
                public int? quantity { get; set; }
                public double? price { get; set; }
            }

            public class DescriptionTranslated
            {
                public string ar { get; set; }
                public string en { get; set; }
            }

            public class Dimensions
            {
                public int length { get; set; }
                public int width { get; set; }
                public int height { get; set; }
            }

            /// <summary>
            /// Four int channels. No range such as 0 to 255 is enforced here.
            /// </summary>
            public class DominatingColor
            {
                public int red { get; set; }
                public int green { get; set; }
                public int blue { get; set; }
                public int alpha { get; set; }
            }

            /// <summary>
            /// count is a number and displayedCount is separate text. Neither is derived from the
            /// other.
            /// </summary>
            public class Favorites
            {
                public int count { get; set; }
                public string displayedCount { get; set; }
            }

            /// <summary>
            /// Its id is an int, while Image.id is a string, so the two kinds of image identifier
            /// cannot be compared directly.
            /// </summary>
            public class GalleryImage
            {
                public int id { get; set; }
                public string url { get; set; }
                public string thumbnail { get; set; }
                public string originalImageUrl { get; set; }
                public string imageUrl { get; set; }
                public string hdThumbnailUrl { get; set; }
                public string thumbnailUrl { get; set; }
                public string smallThumbnailUrl { get; set; }
                public int width { get; set; }
                public int height { get; set; }
                public int orderBy { get; set; }
                public BorderInfo borderInfo { get; set; }
            }

            public class Image
            {
                public string id { get; set; }
                public bool isMain { get; set; }
                public int orderBy { get; set; }
                public string image160pxUrl { get; set; }
                public string image400pxUrl { get; set; }
                public string image800pxUrl { get; set; }
                public string image1500pxUrl { get; set; }
                public string imageOriginalUrl { get; set; }
            }

            /// <summary>
            /// One product in a paged list. Most fields copy the source one to one. The exception
            /// is quantity at the bottom, which carries a default.
            /// </summary>
            public class Item
            {
                public int id { get; set; }
                public string sku { get; set; }
                public string thumbnailUrl { get; set; }
                public bool unlimited { get; set; }
                public bool inStock { get; set; }
                public string name { get; set; }
                public NameTranslated nameTranslated { get; set; }
                public double price { get; set; }
                public double priceInProductList { get; set; }
                public double defaultDisplayedPrice { get; set; }
                public string defaultDisplayedPriceFormatted { get; set; }
                public Tax tax { get; set; }
                public double compareToPrice { get; set; }
                public string compareToPriceFormatted { get; set; }
                public string compareToPriceDiscount { get; set; }
                public string compareToPriceDiscountFormatted { get; set; }
                public string compareToPriceDiscountPercent { get; set; }
                public string compareToPriceDiscountPercentFormatted { get; set; }
                public bool isShippingRequired { get; set; }
                public double weight { get; set; }
                public string url { get; set; }
                public string created { get; set; }
                public string updated { get; set; }
                public int createTimestamp { get; set; }
                public int updateTimestamp { get; set; }
                public int productClassId { get; set; }
                public bool enabled { get; set; }
                public List<Option> options { get; set; }
                public int warningLimit { get; set; }
                public bool fixedShippingRateOnly { get; set; }
                /// <summary>
                /// This is an int here, while Singleorder.Item.fixedShippingRate is a double, so
                /// assigning from an order line needs an explicit cast that drops any fraction.
                /// </summary>
                public int fixedShippingRate { get; set; }
                public Shipping shipping { get; set; }
                public int defaultCombinationId { get; set; }
                public string imageUrl { get; set; }
                public string smallThumbnailUrl { get; set; }
                public string hdThumbnailUrl { get; set; }
                public string originalImageUrl { get; set; }
                public OriginalImage originalImage { get; set; }
                public BorderInfo borderInfo { get; set; }
                public string description { get; set; }
                public DescriptionTranslated descriptionTranslated { get; set; }
                public List<GalleryImage> galleryImages { get; set; }
                public Media media { get; set; }
                /// <summary>
                /// categoryIds, categories and defaultCategoryId are three independent fields, and
                /// no code here checks that the default id appears in either list.
                /// </summary>
                public List<int> categoryIds { get; set; }
                public List<Category> categories { get; set; }
                public int defaultCategoryId { get; set; }
                public string seoTitle { get; set; }
                public SeoTitleTranslated seoTitleTranslated { get; set; }
                public string seoDescription { get; set; }
                public SeoDescriptionTranslated seoDescriptionTranslated { get; set; }
                public Favorites favorites { get; set; }
                public List<Attribute> attributes { get; set; }
                public List<object> files { get; set; }
                public RelatedProducts relatedProducts { get; set; }
                public List<Combination> combinations { get; set; }
                public Dimensions dimensions { get; set; }
                public ShippingPreparationTime shippingPreparationTime { get; set; }
                public bool showDeliveryTimeInStorefront { get; set; }
                public int volume { get; set; }
                /// <summary>
                /// showOnFrontpage is an int, not a bool, so any whole number can be stored in it.
                /// </summary>
                public int showOnFrontpage { get; set; }
                public bool isSampleProduct { get; set; }
                public string googleItemCondition { get; set; }
                public bool isGiftCard { get; set; }
                public bool discountsAllowed { get; set; }
                public Ribbon ribbon { get; set; }
                public RibbonTranslated ribbonTranslated { get; set; }
                public bool nameYourPriceEnabled { get; set; }
                public SubscriptionSettings subscriptionSettings { get; set; }
                public int googleProductCategory { get; set; }
                public string googleProductCategoryName { get; set; }
                public string productCondition { get; set; }
                public string outOfStockVisibilityBehaviour { get; set; }
                public string priceDefaultTier { get; set; }
                public string subtitle { get; set; }
                public SubtitleTranslated subtitleTranslated { get; set; }
                /// <summary>
                /// Stored in source order. Nothing here sorts the entries by quantity.
                /// </summary>
                public List<WholesalePrice> wholesalePrices { get; set; }

                /// <summary>
                /// The only property in the file with an initializer. A new Item starts at 1, and
                /// so does one deserialized from JSON that has no quantity key, because the
                /// initializer runs before the present keys are assigned. A JSON quantity of 5
                /// replaces it with 5.
                /// </summary>
                public int quantity { get; set; } = 1;
            }

            public class Media
            {
                public List<Image> images { get; set; }
            }

            public class NameTranslated
            {
                public string ar { get; set; }
                public string en { get; set; }
            }

            /// <summary>
            /// Used both in Item.options and in Combination.options. It carries a choices list with
            /// defaultChoice as well as a single value, and which of these are filled depends on
            /// the data.
            /// </summary>
            public class Option
            {
                public string type { get; set; }
                public string name { get; set; }
                public NameTranslated nameTranslated { get; set; }
                public List<Choice> choices { get; set; }
                public int defaultChoice { get; set; }
                public bool required { get; set; }
                public string value { get; set; }
                public ValueTranslated valueTranslated { get; set; }
            }

            /// <summary>
            /// The url, width and height of one image.
            /// </summary>
            public class OriginalImage
            {
                public string url { get; set; }
                public int width { get; set; }
                public int height { get; set; }
            }

            /// <summary>
            /// recurringInterval is free text and recurringIntervalCount an int. Nothing here
            /// checks that the count is positive.
            /// </summary>
            public class RecurringChargeSetting
            {
                public string recurringInterval { get; set; }
                public int recurringIntervalCount { get; set; }
            }

            public class RelatedCategory
            {
                public bool enabled { get; set; }
                public int categoryId { get; set; }
                public int productCount { get; set; }
            }

            /// <summary>
            /// Lists related product ids plus one RelatedCategory. Either may be null when unset.
            /// </summary>
            public class RelatedProducts
            {
                public List<int> productIds { get; set; }
                public RelatedCategory relatedCategory { get; set; }
            }

            public class Ribbon
            {
                public string text { get; set; }
                public string color { get; set; }
            }

            public class RibbonTranslated
            {
                public string ar { get; set; }
                public string en { get; set; }
            }

            /// <summary>
            /// Root of a paged product list. total, count, offset and limit are copied as given.
            /// Nothing here checks that items holds count entries or that offset plus count stays
            /// within total.
            /// </summary>
            public class EcwidRoot
            {
                public int total { get; set; }
                public int count { get; set; }
                public int offset { get; set; }
                public int limit { get; set; }
                public List<Item> items { get; set; }
            }

            public class SeoDescriptionTranslated
            {
                public string ar { get; set; }
                public string en { get; set; }
            }

            public class SeoTitleTranslated
            {
                public string ar { get; set; }
                public string en { get; set; }
            }

            /// <summary>
            /// methodMarkup and flatRate are ints. The two method lists are typed as object, so
            /// their elements are generic tokens when deserialized.
            /// </summary>
            public class Shipping
            {
                public string type { get; set; }
                public int methodMarkup { get; set; }
                public int flatRate { get; set; }
                public List<object> disabledMethods { get; set; }
                public List<object> enabledMethods { get; set; }
            }

            /// <summary>
            /// Has no properties, so whatever the source sends for it is not kept.
            /// </summary>
            public class ShippingPreparationTime
            {
            }

            /// <summary>
            /// Two flags plus a list of recurring settings. The list is null when unset, even if
            /// subscriptionAllowed is true.
            /// </summary>
            public class SubscriptionSettings
            {
                public bool subscriptionAllowed { get; set; }
                public bool oneTimePurchaseAllowed { get; set; }
                public List<RecurringChargeSetting> recurringChargeSettings { get; set; }
            }

            public class SubtitleTranslated
            {
                public string ar { get; set; }
                public string en { get; set; }
            }

            /// <summary>
            /// defaultLocationIncludedTaxRate is an int, so it cannot hold a fractional rate.
            /// enabledManualTaxes is a list of int ids.
            /// </summary>
            public class Tax
            {
                public bool taxable { get; set; }
                public int defaultLocationIncludedTaxRate { get; set; }
                public List<int> enabledManualTaxes { get; set; }
                public string taxClassCode { get; set; }
            }

            public class TextTranslated
            {
                public string ar { get; set; }
                public string en { get; set; }
            }

            public class ValueTranslated
            {
                public string ar { get; set; }
                public string en { get; set; }
            }

            /// <summary>
            /// A quantity threshold paired with a price. The list that holds these keeps source
            /// order, and nothing here picks the tier that applies to a given quantity.
            /// </summary>
            public class WholesalePrice
            {
                public int quantity { get; set; }
                public double price { get; set; }
            }
        }
    }
}
