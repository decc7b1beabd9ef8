/*
 * Plain data classes for a product catalogue and its orders, grouped as nested classes inside two
 * container classes, items and orders. Singleitem is the only class with behaviour: add fills a
 * fixed subset of its fields, ShallowCopy duplicates it, and Dispose resets most fields so the
 * same instance can be reused. itemlist owns a list of Singleitem objects. The remaining classes
 * are property bags with lowercase snake-case names, wrapped in root classes that hold a list or
 * collection under a single data or orderitems property. If they are read with System.Text.Json
 * under default options, JSON keys must match these property names exactly, including case.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Security;
using System.Reflection.Metadata;
using System.Text.Json;
using static ZendeRix.Models.telvara.items;
using static ZendeRix.Models.telvara.orders;

namespace ZendeRix.Models.telvara
{
    /// <summary>
    /// A container only, with no members of its own; its nested classes are reached as
    /// items.Singleitem and so on, or through the static import above.
    /// </summary>
    public class items 
    {
        /// <summary>
        /// Dispose empties the list but does not call Dispose on the Singleitem objects in it, so
        /// any other reference to those objects still sees their field values.
        /// </summary>
        public class itemlist : IDisposable
        {
            /// <summary>
            /// Starts as an empty list, so callers can Add without a null check; Dispose assumes it
            /// is still non-null, and a null assigned through the setter makes Data.Clear throw
            /// NullReferenceException.
            /// </summary>
            public List<Singleitem> Data { get; set; } = new List<Singleitem>();
            public void Dispose()
            {
                Data.Clear();
            }

        }
        /// <summary>
        /// Pairs an int uid with a string last_id; last_id starts as an empty string, and the uid
        /// starts at zero until set.
        /// </summary>
        public class uiditem 
        {
            public  int pelbevan_uid { get; set; }
            public string last_id { get; set; } = "";
           
        }
        /// <summary>
        /// One editable product record; every field is a string, int or double, which is what lets
        /// ShallowCopy below produce a fully independent copy.
        /// </summary>
        public class Singleitem : IDisposable
        {
            public string name { get; set; } = "";
            public int id { get; set; }
            public int userid { get; set; } 
            public string addedby { get; set; } = "";
            public int category_id { get; set; } 
            public int brandid { get; set; } 
            public string photos { get; set; } = "";
            public string thumbnail { get; set; } = "";
            public string videoprovider { get; set; } = "";
            public string video_link { get; set; } = "";
            public string tags { get; set; } = "";
            public string description { get; set; } = "";
            public double unit_price { get; set; } 
            public double purchase_price { get; set; } 
            public int variantproduct { get; set; } 
            public string attributes { get; set; } = "";
            /// <summary>
            /// Both default to "[]", the text of an empty JSON array, and add keeps that default
            /// when given null or an empty string.
            /// </summary>
            public string choice_options { get; set; } = "[]";
            public string colors { get; set; } = "[]";
            public string variations { get; set; } = "";
            public int todays_deal { get; set; } 
            /// <summary>
            /// New items start published, with cash on delivery enabled and stock visibility set to
            /// "quantity"; Dispose restores the first two to 1 but sets stock_visibility_state to
            /// an empty string.
            /// </summary>
            public int published { get; set; } = 1;
            public string stock_visibility_state { get; set; } = "quantity";
            public int cash_on_delivery { get; set; } = 1;
            public int featured { get; set; } 
            public int seller_featured { get; set; } 
            public int current_stock { get; set; } 
            public string unit { get; set; } = "";
            public double min_qty { get; set; } 
            public int low_stock_quantity { get; set; } 
            public double discount { get; set; }
            public double tax { get; set; }
            public string tax_type { get; set; } = "";
            public string shipping_type { get; set; } = "";
            public string shipping_cost { get; set; } = "";
            public int back_order { get; set; } 
            public int is_quantity_multiplied { get; set; } 
            public int est_shipping_days { get; set; } 
            public int num_of_sale { get; set; } 
            public string meta_title { get; set; } = "";
            public string meta_description { get; set; } = "";
            public string meta_img { get; set; } = "";
            public string pdf { get; set; } = "";
            public string slug { get; set; } = "";
            public string sku { get; set; } = "";
            public double rating { get; set; }
            public string barcode { get; set; } = "";
            public int digital { get; set; }
            public string file_name { get; set; } = "";
            public string file_path { get; set; } = "";
            public string verify { get; set; } = "";
            /// <summary>
            /// v, verify, wooid and Stock are written only by add; Dispose clears v but leaves
            /// verify, wooid and Stock unchanged.
            /// </summary>
            public string v { get; set; } = "";
            public int wooid { get; set; }
            /// <summary>
            /// Stock is a double held apart from the int current_stock; add sets Stock and never
            /// touches current_stock.
            /// </summary>
            public double Stock { get; set; }
            /// <summary>
            /// Sets 17 fields in one call; every other field keeps its current value, so calling
            /// add on a reused instance keeps values such as sku, tags or slug from earlier use
            /// unless Dispose ran first.
            /// </summary>
            public void add(string _v, string _verify,int _wooid,int _id,string _name, int _category_id, string _photos, string _colors, string _choice_options, string _description, double _unit_price,double _purchase_price, string _unit,double _discount,double _tax,string _barcode,double _Stock)
            {
                v = _v;
                verify = _verify;
                wooid = _wooid;
                id = _id;
                name = _name;
                category_id = _category_id;
                photos = _photos;           
                // Falls back to "[]" only for null or "": a value of " " is kept as given, while
                // null becomes "[]" and "[\"red\"]" is stored unchanged.
                colors = string.IsNullOrEmpty(_colors) ? "[]" : _colors;
                choice_options = string.IsNullOrEmpty(_choice_options) ? "[]" : _choice_options;
                description = _description;
                unit_price = _unit_price;
                purchase_price = _purchase_price;
                unit = _unit;   
                discount = _discount;
                tax = _tax;
                barcode = _barcode;
                Stock = _Stock;
            }
            /// <summary>
            /// MemberwiseClone copies every field; since strings are immutable and all other fields
            /// are value types, setting a property on the copy never changes the original.
            /// </summary>
            public Singleitem ShallowCopy()
            {
                return (Singleitem)this.MemberwiseClone();
            }
            /// <summary>
            /// Resets fields in place so the object stays usable afterwards; it does not release
            /// any resource, and a reset item differs from a new one because choice_options, colors
            /// and stock_visibility_state become empty strings instead of their initial values.
            /// </summary>
            public void Dispose()
            {
                 v = "";
            id=0;
             name = "";
             addedby = "";
             userid = 0;
             category_id = 0;
             brandid = 0;
             photos = "";
             thumbnail = "";
             videoprovider = "";
             video_link = "";
             tags = "";
             description = "";
             unit_price = 0;
            purchase_price = 0;
             variantproduct = 0;
             attributes = "";
             choice_options = "";
             colors = "";
             variations = "";
             todays_deal = 0;
             published = 1;
             stock_visibility_state = "";
             cash_on_delivery = 1;
             featured = 0;
             seller_featured = 0;
             current_stock = 0;
             unit = "";
            min_qty = 0;
             low_stock_quantity = 0;
           discount = 0;
             tax = 0;
            tax_type = "";
            shipping_type = "";
             shipping_cost = "";
             back_order = 0;
             is_quantity_multiplied = 0;
             est_shipping_days = 0;
             num_of_sale = 0;
             meta_title = "";
             meta_description = "";
             meta_img = "";
             pdf = "";
             slug = "";
             sku = "";
             rating = 0;
             barcode = "";
             digital = 0;
             file_name = "";
             file_path = "";
        }
        }

        /// <summary>
        /// A read-only style view of a product with no initializers, so strings and the photos list
        /// stay null unless filled; photos is a list here but a single string in Singleitem.
        /// </summary>
        public class Dataitem
        {
            public int id { get; set; }
            public string name { get; set; }
            public List<string> photos { get; set; }
            public string thumbnail_image { get; set; }
            public double base_price { get; set; }
            public double base_discounted_price { get; set; }
            public int todays_deal { get; set; }
            public int featured { get; set; }
            public string unit { get; set; }
            public string sku { get; set; }
            /// <summary>
            /// discount and rating are int here but double in Singleitem; with System.Text.Json a
            /// fractional value such as 4.5 for an int property raises a JsonException.
            /// </summary>
            public int discount { get; set; }
            public string discount_type { get; set; }
            public int rating { get; set; }
            public int sales { get; set; }
            public int current_stock { get; set; }
        }

        public class ItemRoot
        {
            /// <summary>
            /// Starts as an empty ObservableCollection, which raises change notifications when
            /// items are added or removed, so bound views update without reloading the whole list.
            /// </summary>
            public ObservableCollection<Dataitem> data { get; set; } = new ObservableCollection<Dataitem>();
        }
    }
    /// <summary>
    /// A second container for order-related classes, used in the same way as items.
    /// </summary>
    public class orders 
    {
        /// <summary>
        /// Two string fields with no initializers, so both are null until assigned.
        /// </summary>
        public class OrdermainDatas
        {
            public string orderid { get; set; }
            public string shippingdd { get; set; }
        }
        /// <summary>
        /// One order summary; id is a string although user_id is an int, and the amounts are
        /// strings, so they must be parsed before any arithmetic.
        /// </summary>
        public class Datum
        {
            public string id { get; set; }
            public string code { get; set; }
            public int user_id { get; set; }
            public ShippingAddress shipping_address { get; set; }
            public string payment_type { get; set; }
            /// <summary>
            /// Typed as object, so it accepts any JSON value; System.Text.Json stores such values
            /// as a JsonElement, not as a string or number.
            /// </summary>
            public object shipping_type { get; set; }
            public string shipping_type_string { get; set; }
            public string payment_status { get; set; }
            public string payment_status_string { get; set; }
            public string delivery_status { get; set; }
            public string delivery_status_string { get; set; }
            public string grand_total { get; set; }
            public string coupon_discount { get; set; }
            public string shipping_cost { get; set; }
            public string subtotal { get; set; }
            public string orderDetails { get; set; }
            public string tax { get; set; }
            public string date { get; set; }
            public string pelbevan_status { get; set; }
            public string delivery_time { get; set; }
            /// <summary>
            /// A bool, so with System.Text.Json the payload must carry true or false; 0 or 1 in
            /// that field raises a JsonException.
            /// </summary>
            public bool cancel_request { get; set; }
            /// <summary>
            /// Holds a nested object; it stays null when the key is absent.
            /// </summary>
            public Links links { get; set; }
        }

        public class Links
        {
            public string details { get; set; }
        }
        /// <summary>
        /// Wrapper whose data list has no initializer, so it is null until set or read from a
        /// payload that includes data.
        /// </summary>
        public class DDset
        {
            public List<Datum> data { get; set; }
        }
        /// <summary>
        /// Holds a single int count, which is zero when the key is absent.
        /// </summary>
        public class DDsetCount
        {
            public int count { get; set; }
        }
        /// <summary>
        /// Address attached to a Datum; set_default is an int flag, not a bool, and the timestamps
        /// are kept as raw strings.
        /// </summary>
        public class ShippingAddress
        {
            public int id { get; set; }
            public int user_id { get; set; }
            public string address { get; set; }
            public string country { get; set; }
            public string city { get; set; }
            public string postal_code { get; set; }
            public string phone { get; set; }
            public int set_default { get; set; }
            /// <summary>
            /// Coordinates are held as double, so fractional degrees in the payload are kept.
            /// </summary>
            public double latitude { get; set; }
            public double longitude { get; set; }
            public string created_at { get; set; }
            public string updated_at { get; set; }
            public string name { get; set; }
            public string email { get; set; }
        }


        /// <summary>
        /// A flat row mixing order, order-line, product and user columns; fields typed object
        /// accept any JSON value, including null, while int fields reject fractional numbers under
        /// System.Text.Json.
        /// </summary>
        public class MyArray
        {
            public int id { get; set; }
            public int user_id { get; set; }
            public object guest_id { get; set; }
            public int seller_id { get; set; }
            public object assign_delivery_boy { get; set; }
            public string shipping_address { get; set; }
            public string delivery_status { get; set; }
            public string payment_type { get; set; }
            public string payment_status { get; set; }
            public object payment_details { get; set; }
            public string shipping_cost { get; set; }
            /// <summary>
            /// grand_total is a double here, while Gtotal further down is an int and orderitems
            /// uses int for grand_total.
            /// </summary>
            public double grand_total { get; set; }
            public double coupon_discount { get; set; }
            public string code { get; set; }
            public int date { get; set; }
            public int viewed { get; set; }
            public int delivery_viewed { get; set; }
            public int payment_status_viewed { get; set; }
            public double commission_calculated { get; set; }
            public string created_at { get; set; }
            public string updated_at { get; set; }
            public int order_id { get; set; }
            public int product_id { get; set; }
            public object variation { get; set; }
            public double price { get; set; }
            public object tax { get; set; }
            public int quantity { get; set; }
            public object shipping_type { get; set; }
            public object pickup_point_id { get; set; }
            public object product_referral_code { get; set; }
            public int item_status { get; set; }
            public string name { get; set; }
            public string added_by { get; set; }
            public int category_id { get; set; }
            public object brand_id { get; set; }
            public string photos { get; set; }
            public string thumbnail_img { get; set; }
            public string video_provider { get; set; }
            public object video_link { get; set; }
            public string tags { get; set; }
            public object description { get; set; }
            /// <summary>
            /// unit_price is an int in this class but a double in orderitems and Singleitem, so
            /// whole-number prices are the only ones this class can hold.
            /// </summary>
            public int unit_price { get; set; }
            public object purchase_price { get; set; }
            public int variant_product { get; set; }
            public string attributes { get; set; }
            public string choice_options { get; set; }
            public string colors { get; set; }
            public object variations { get; set; }
            public int todays_deal { get; set; }
            public int published { get; set; }
            public string stock_visibility_state { get; set; }
            public int cash_on_delivery { get; set; }
            public int featured { get; set; }
            public int seller_featured { get; set; }
            public int current_stock { get; set; }
            public string unit { get; set; }
            public int min_qty { get; set; }
            public int low_stock_quantity { get; set; }
            public int discount { get; set; }
            public string discount_type { get; set; }
            public object tax_type { get; set; }
            public int back_order { get; set; }
            public int is_quantity_multiplied { get; set; }
            public object est_shipping_days { get; set; }
            public int num_of_sale { get; set; }
            public string meta_title { get; set; }
            public string meta_description { get; set; }
            public string meta_img { get; set; }
            public object pdf { get; set; }
            public string slug { get; set; }
            public object sku { get; set; }
            public int rating { get; set; }
            public object barcode { get; set; }
            public int digital { get; set; }
            public object file_name { get; set; }
            public object file_path { get; set; }
            public object referred_by { get; set; }
            public object provider_id { get; set; }
            public string user_type { get; set; }
            public string email { get; set; }
            public object email_verified_at { get; set; }
            public string verification_code { get; set; }
            public object new_email_verificiation_code { get; set; }
            public string password { get; set; }
            public string remember_token { get; set; }
            public object avatar { get; set; }
            public object avatar_original { get; set; }
            public object address { get; set; }
            public object country { get; set; }
            public object city { get; set; }
            public object postal_code { get; set; }
            public string phone { get; set; }
            public int balance { get; set; }
            public int banned { get; set; }
            public object referral_code { get; set; }
            public object customer_package_id { get; set; }
            public int remaining_uploads { get; set; }
            public object serverkey { get; set; }
            /// <summary>
            /// itemname, Gtotal, cusname and pelbevan_status come after the user columns and are
            /// not found in orderitems.
            /// </summary>
            public string itemname { get; set; }
            public int Gtotal { get; set; }
            public string cusname { get; set; }
            public string pelbevan_status { get; set; }
        }

        /// <summary>
        /// Wrapper whose data list starts null, like DDset, so callers must check it before
        /// iterating.
        /// </summary>
        public class Rootxx
        {
            public List<MyArray> data { get; set; }

        }


        /// <summary>
        /// Has the same order, line and product columns as MyArray, without the user columns, plus
        /// unit_type; shipping_address and unit_type start as empty strings, and other reference
        /// fields start as null.
        /// </summary>
        public class orderitems
        {
            public int id { get; set; }
            public int user_id { get; set; }
            public object guest_id { get; set; }
            public int seller_id { get; set; }
            public object assign_delivery_boy { get; set; }
            public string shipping_address { get; set; } = "";
            public string delivery_status { get; set; }
            public string payment_type { get; set; }
            public string payment_status { get; set; }
            public object payment_details { get; set; }
            public string shipping_cost { get; set; }
            /// <summary>
            /// grand_total and coupon_discount are ints here, while quantity and unit_price are
            /// doubles, so a fractional quantity such as 1.5 fits but a fractional total does not.
            /// </summary>
            public int grand_total { get; set; }
            public int coupon_discount { get; set; }
            public string code { get; set; }
            public int date { get; set; }
            public int viewed { get; set; }
            public int delivery_viewed { get; set; }
            public int payment_status_viewed { get; set; }
            public int commission_calculated { get; set; }
            public string created_at { get; set; }
            public string updated_at { get; set; }
            public int order_id { get; set; }
            public int product_id { get; set; }
            public object variation { get; set; }
            public double price { get; set; }
            public object tax { get; set; }
            public double quantity { get; set; }
            public object shipping_type { get; set; }
            public object pickup_point_id { get; set; }
            public object product_referral_code { get; set; }
            public int item_status { get; set; }
            public string name { get; set; }
            public string added_by { get; set; }
            public int category_id { get; set; }
            public object brand_id { get; set; }
            public string photos { get; set; }
            public string thumbnail_img { get; set; }
            public string video_provider { get; set; }
            public object video_link { get; set; }
            public string tags { get; set; }
            public object description { get; set; }
            public double unit_price { get; set; }
            public object purchase_price { get; set; }
            public int variant_product { get; set; }
            public string attributes { get; set; }
            public string choice_options { get; set; }
            public string colors { get; set; }
            public object variations { get; set; }
            public int todays_deal { get; set; }
            public int published { get; set; }
            public string stock_visibility_state { get; set; }
            public int cash_on_delivery { get; set; }
            public int featured { get; set; }
            public int seller_featured { get; set; }
            public int current_stock { get; set; }
            public string unit { get; set; }
            public int min_qty { get; set; }
            public int low_stock_quantity { get; set; }
            public int discount { get; set; }
            public string discount_type { get; set; }
            public object tax_type { get; set; }
            public int back_order { get; set; }
            public int is_quantity_multiplied { get; set; }
            public object est_shipping_days { get; set; }
            public int num_of_sale { get; set; }
            public string meta_title { get; set; }
            public string meta_description { get; set; }
            public string meta_img { get; set; }
            public object pdf { get; set; }
            public string slug { get; set; }
            public object sku { get; set; }
            public int rating { get; set; }
            public object barcode { get; set; }
            public int digital { get; set; }
            public object file_name { get; set; }
            public object file_path { get; set; }
            /// <summary>
            /// Defaults to an empty string and has no counterpart in MyArray.
            /// </summary>
            public string unit_type { get; set; } = "";
        }
        /// <summary>
        /// Wrapper whose collection starts empty and raises change notifications, matching ItemRoot
        /// on the product side.
        /// </summary>
        public class OrderItems
        {
            /// <summary>
            /// The property has the same name as its element type; C# resolves a member name used
            /// as a type this way, so the declaration compiles and orderitems here names the
            /// collection.
            /// </summary>
            public ObservableCollection<orderitems> orderitems { get; set; } =new ObservableCollection<orderitems>();
        }







    }

}
