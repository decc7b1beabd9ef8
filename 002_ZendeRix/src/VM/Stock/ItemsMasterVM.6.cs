/*
 * Prepares the item editor view model for display and drives Shopify publishing from a checkbox.
 * The logo properties return fixed SVG markup strings. The publish command sends the product's
 * Shopify id to a helper and undoes the checkbox change when that call fails. The warranty members
 * open an editor through a settable delegate and raise change notifications so bound summaries
 * refresh. InitializeItemMasterAgainstConfig loads category, supplier, unit, barcode and location
 * data in a fixed order. It saves the item's current selections before those loads and writes them
 * back afterward.
 */
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml.Office2010.Excel;
using DocumentFormat.OpenXml.Spreadsheet;
using LiveChartsCore.Geo;
using LiveChartsCore.Kernel.Sketches;
using MySqlConnector;
using MySqlX.XDevAPI.Common;
using Newtonsoft.Json;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Utilities;
using RestSharp;
using ZendeRix.cs;
using ZendeRix.MasterModels;
using ZendeRix.Models;
using ZendeRix.Models.Shopify;
using ZendeRix.ReportViewModel;
using ZendeRix.Repository;
using ZendeRix.VM.Display;
using ZendeRix.VM.Shopify;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.PurchaseModel;
using ZendeRix.Models.SalesModel;
using static ZendeRix.VM.Financial.ViewOutStandingVM;

namespace ZendeRix.VM.Stock
{
    public partial class ItemsMasterVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Builds the same inline SVG string on every read. JsonIgnore keeps it out of JSON
        /// serialization of the view model.
        /// </summary>
        [JsonIgnore]
        public  string EvdavexLogo
        {
            get
            {
                return @"<svg xmlns=""http://www.w3.org/2000/svg"" id=""Layer_1"" version=""1.1"" viewBox=""0 0 470.89 127.93""><defs><style>.st0 {fill: #0e6baa;}.st1 {fill: #1890d3;}.st2 {fill: #1c9af1;}</style></defs><g><path class=""st1"" d=""M120.34,69.88c-.71.57-1.85,1.1-3.41,1.6-1.56.5-3.27.75-5.11.75-2.2,0-4.12-.32-5.75-.96-1.63-.64-2.73-1.56-3.3-2.77-.85-1.7-1.86-3.94-3.04-6.71-1.17-2.77-2.42-5.84-3.73-9.21-1.32-3.37-2.65-6.96-3.99-10.760-1.35-3.8-2.68-7.6-3.99-11.4-1.31-3.8-2.54-7.49-3.670-11.08-1.14-3.58-2.1-6.91-2.88-9.96.71-.78,1.76-1.49,3.14-2.13,1.38-.64,2.89-.96,4.53-.96,1.99,0,3.53.44,4.63,1.33,1.1.89,2.01,2.4,2.72,4.53,2.48,7.95,4.95,15.69,7.4,23.22,2.45,7.53,5.06,15.23,7.83,23.11h.53c1.28-3.62,2.57-7.49,3.89-11.61,1.31-4.12,2.61-8.36,3.89-12.73s2.54-8.77,3.78-13.21c1.24-4.44,2.4-8.82,3.46-13.15,1.85-.99,4.01-1.49,6.5-1.49,1.99,0,3.64.44,4.95,1.33,1.31.89,1.97,2.36,1.97,4.42,0,1.28-.39,3.41-1.17,6.39-.78,2.98-1.78,6.37-2.98,10.17-1.21,3.8-2.57,7.83-4.1,12.09-1.53,4.26-3.05,8.33-4.58,12.2-1.53,3.87-2.95,7.31-4.26,10.33-1.31,3.02-2.4,5.24-3.25,6.66Z""/><path class=""st1"" d=""M153.95,69.56c-1.31-1.35-1.97-3.16-1.97-5.43V14.07c0-2.27.66-4.06,1.97-5.38,1.31-1.31,3.11-1.97,5.38-1.97h35.26c.35.57.67,1.32.96,2.24.28.92.43,1.95.43,3.09,0,1.85-.43,3.27-1.28,4.26-.85,1-2.02,1.49-3.51,1.49h-25.78v15.13h25.99c.35.57.69,1.3,1.01,2.18.32.89.48,1.9.48,3.04,0,3.83-1.63,5.75-4.9,5.75h-22.58v16.51h29.61c.35.57.69,1.33,1.01,2.29.32.96.48,2.01.48,3.14,0,3.83-1.63,5.75-4.9,5.75h-32.27c-2.27,0-4.07-.67-5.38-2.02Z""/><path class=""st1"" d=""M223.34,71.27c-.64.14-1.54.32-2.72.53-1.17.21-2.43.32-3.78.32-2.7,0-4.6-.5-5.7-1.49-1.1-.99-1.65-2.66-1.65-5.01V12.15c0-1.35.35-2.38,1.07-3.09.71-.71,1.7-1.28,2.98-1.7,2.27-.78,4.95-1.33,8.04-1.65,3.09-.32,6.27-.48,9.53-.48,9.37,0,16.4,1.94,21.09,5.81,4.69,3.87,7.03,9.21,7.03,16.03,0,4.47-1.17,8.36-3.52,11.66s-5.58,5.84-9.69,7.62c3.12,4.05,6.12,7.9,9,11.56,2.88,3.66,5.02,6.52,6.44,8.57-.57,1.85-1.56,3.29-2.98,4.31-1.42,1.03-2.98,1.54-4.69,1.54-2.2,0-3.89-.5-5.06-1.49-1.17-.99-2.33-2.34-3.46-4.05l-12.04-18h-9.91v22.48ZM231.86,37.93c4.05,0,7.3-.89,9.75-2.66,2.45-1.77,3.67-4.47,3.67-8.09,0-7.17-4.79-10.76-14.38-10.76-1.42,0-2.79.07-4.1.21-1.31.14-2.54.28-3.67.43v20.88h8.73Z""/><path class=""st1"" d=""M318.2,9.01c.32.96.48,2.01.48,3.14,0,1.92-.44,3.37-1.33,4.37-.89.99-2.11,1.49-3.67,1.49h-14.7v53.26c-.57.14-1.46.32-2.66.53-1.21.21-2.45.32-3.73.32-2.7,0-4.62-.5-5.75-1.49-1.14-.99-1.7-2.66-1.7-5.01V18.01h-17.89c-.36-.64-.69-1.42-1.01-2.34-.32-.92-.48-1.95-.48-3.09,0-1.99.44-3.46,1.33-4.42.89-.96,2.11-1.44,3.67-1.44h46.44c.35.57.69,1.33,1.01,2.29Z""/><path class=""st1"" d=""M336.68,72.12c-2.7,0-4.62-.5-5.75-1.49-1.14-.99-1.7-2.66-1.7-5.01V6.72c.64-.14,1.56-.32,2.77-.53,1.21-.21,2.41-.32,3.62-.32,2.56,0,4.44.46,5.65,1.38,1.21.92,1.81,2.63,1.81,5.11v58.9c-.64.14-1.54.32-2.72.53-1.17.21-2.4.32-3.67.32Z""/><path class=""st1"" d=""M408.47,15.03c0,1.42-.39,2.65-1.17,3.67-.78,1.03-1.67,1.830-2.66,2.4-1.85-1.21-3.91-2.31-6.18-3.3-2.27-.99-5.08-1.49-8.41-1.49-6.04,0-10.85,1.95-14.43,5.86-3.59,3.91-5.38,9.55-5.38,16.94s1.85,13.17,5.54,16.94c3.69,3.76,8.66,5.65,14.91,5.65,3.27,0,6.09-.44,8.47-1.33,2.38-.89,4.49-1.93,6.34-3.14.99.64,1.81,1.51,2.45,2.61.64,1.1.96,2.36.96,3.78,0,1.21-.32,2.31-.96,3.3-.64.99-1.7,1.88-3.2,2.66-1.42.85-3.43,1.65-6.02,2.4-2.59.75-5.81,1.12-9.64,1.12-4.69,0-9.04-.69-13.05-2.08-4.01-1.38-7.51-3.48-10.49-6.28-2.98-2.8-5.33-6.34-7.03-10.6-1.7-4.26-2.56-9.27-2.56-15.02s.85-10.42,2.56-14.65c1.7-4.22,4.03-7.78,6.98-10.65,2.95-2.88,6.39-5.06,10.33-6.55,3.94-1.49,8.11-2.24,12.52-2.24,3.05,0,5.82.27,8.31.8,2.49.53,4.62,1.26,6.39,2.18,1.77.92,3.12,1.99,4.05,3.2.92,1.21,1.38,2.49,1.38,3.83Z""/><path class=""st1"" d=""M440,61.68c4.12,0,7.14-.8,9.05-2.4,1.92-1.6,2.88-3.6,2.88-6.02,0-2.2-.75-3.96-2.24-5.27-1.49-1.31-3.76-2.43-6.82-3.36l-6.82-2.13c-2.7-.85-5.15-1.81-7.35-2.88-2.2-1.07-4.08-2.32-5.65-3.78-1.56-1.45-2.77-3.16-3.62-5.11-.85-1.95-1.28-4.28-1.28-6.98,0-5.75,2.17-10.31,6.5-13.69,4.33-3.37,10.26-5.06,17.79-5.06,2.98,0,5.73.23,8.25.69,2.52.46,4.7,1.1,6.55,1.92,1.85.82,3.28,1.83,4.31,3.04,1.03,1.21,1.54,2.56,1.54,4.05s-.34,2.65-1.01,3.68c-.68,1.03-1.51,1.86-2.5,2.5-1.7-1.21-3.96-2.25-6.76-3.14-2.81-.89-5.88-1.33-9.21-1.33-3.69,0-6.5.66-8.41,1.97-1.92,1.31-2.88,3.11-2.88,5.38,0,1.85.66,3.27,1.97,4.26,1.31.99,3.39,1.95,6.23,2.88l6.07,1.92c6.18,1.85,10.97,4.37,14.38,7.56,3.41,3.2,5.11,7.53,5.11,12.99,0,2.91-.57,5.58-1.7,7.99-1.14,2.42-2.79,4.49-4.95,6.23-2.17,1.74-4.87,3.09-8.1,4.05-3.23.96-6.91,1.44-11.02,1.44-3.27,0-6.27-.28-9-.85-2.73-.57-5.1-1.33-7.08-2.29-1.99-.96-3.53-2.09-4.63-3.41-1.1-1.31-1.65-2.75-1.65-4.31s.48-3.04,1.44-4.21c.96-1.17,2.08-2.04,3.36-2.61,1.77,1.56,4.12,3,7.03,4.31,2.91,1.32,6.32,1.97,10.23,1.97Z""/></g><path class=""st0"" d=""M25.58,47.5c-1.01,1.01-1.64,2.41-1.64,3.96,0,2.58,1.75,4.75,4.12,5.39h1.21c.57,5.45,2.64,10.46,5.8,14.6h-5.27c-7.12,0-13.37-3.73-16.91-9.34-1.93-3.08-3.05-6.71-3.05-10.61s1.12-7.54,3.05-10.61c.8-1.27,1.74-2.44,2.8-3.5,3.61-3.62,8.6-5.85,14.11-5.85h9.6c-4.43,3.76-7.72,8.83-9.28,14.6h-2.3c-.86.28-1.63.75-2.25,1.37Z""/><path class=""st2"" d=""M65.97,61.13c2.38,2.64,3.86,6.29,3.86,10.33h-34.76c-3.16-4.14-5.23-9.14-5.8-14.6h27.39c3.64,0,6.93,1.63,9.31,4.27Z""/><path class=""st2"" d=""M56.66,46.13h-26.54c1.56-5.77,4.85-10.84,9.28-14.6h30.43c0,4.03-1.48,7.69-3.86,10.33-2.38,2.64-5.67,4.27-9.31,4.27Z""/><path class=""st0"" d=""M45.51,5.78c-8.5,5.94-10.61,12.62-11.13,15.73H9.84c0-4.35,1.76-8.27,4.61-11.12s6.79-4.61,11.13-4.61h19.93Z""/><path class=""st2"" d=""M69.83,5.78c0,4.34-1.76,8.27-4.61,11.12-2.85,2.85-6.78,4.61-11.13,4.61h-19.72c.52-3.11,2.63-9.79,11.13-15.73h24.32Z""/></svg>";
            }
        }
        /// <summary>
        /// Fixed inline SVG markup, built on every read and excluded from JSON serialization like
        /// the other logo properties.
        /// </summary>
        [JsonIgnore]
        public string ShopifyLogo
        {
            get
            {
                return @"<svg xmlns=""http://www.w3.org/2000/svg"" version=""1.2"" baseProfile=""tiny-ps"" viewBox=""0 0 1373 1557"" width=""1373"" height=""1557"">		<style>		tspan { white-space:pre }		.shp0 { fill: #95bf47 } 		.shp1 { fill: #5e8e3e } 		.shp2 { fill: #ffffff } 	</style>	<path id=""Layer"" fill-rule=""evenodd"" class=""shp0"" d=""M1373.4 1453.55L958.13 1556.82L0 1391.05C0 1391.05 114.33 506.66 118.56 475.52C124.26 434.32 125.64 432.98 169.34 419.24C170.68 418.81 231.21 400.07 317.78 373.24C327.02 307.03 359.62 221.51 402.45 153.44C463.33 56.69 538.41 2.23 613.8 0.07C652.87 -1.1 685.47 12.16 710.9 39.37C712.71 41.36 714.44 43.39 716.17 45.46C720.22 45.12 724.24 44.73 728.3 44.73C728.38 44.73 728.43 44.73 728.51 44.73C786.89 44.82 835.21 78.12 868.19 141.09C878.42 160.61 885.59 180.05 890.47 195.86C919.61 186.83 936.93 181.47 937.01 181.43C943.97 179.36 961.84 176.59 970.99 185.75C980.15 194.91 1072.8 284.92 1072.8 284.92C1072.8 284.92 1183.6 286.6 1189.25 287.08C1194.95 287.55 1201.81 291.91 1202.89 299.78C1203.97 307.64 1373.4 1453.55 1373.4 1453.55ZM745.27 96.52C763.06 142.43 767.59 195.56 768.15 233.74C795.35 225.31 820.44 217.54 842.5 210.72C830.63 172.1 802.48 107.36 745.27 96.52ZM693.15 102.43C670.96 111.59 652.22 127.62 638.84 142C602.83 180.65 573.51 239.61 558.06 298.83C613.02 281.81 667.81 264.83 718.02 249.29C718.54 207.61 714.01 145.97 693.15 102.43ZM371.49 356.57C412.59 343.88 457.24 330.01 502.87 315.89C517.51 238.92 554.21 159.14 602.1 107.75C620.57 87.92 640.26 72.72 660.64 62.14C647.9 53.76 633.01 49.87 615.31 50.26C498.95 53.63 397.44 235.42 371.49 356.57Z"" />	<path id=""Layer"" class=""shp1"" d=""M1189.29 287.12C1183.64 286.65 1072.85 284.96 1072.85 284.96C1072.85 284.96 980.19 194.95 971.04 185.79C967.63 182.38 963.01 180.61 958.17 179.88L958.21 1556.78L1373.44 1453.55C1373.44 1453.55 1204.02 307.68 1202.94 299.82C1201.86 291.96 1194.95 287.6 1189.29 287.12Z"" />	<path id=""Layer"" class=""shp2"" d=""M728 500.7L679.77 681.2C679.77 681.2 625.97 656.71 562.2 660.73C468.68 666.65 467.68 725.64 468.64 740.46C473.73 821.18 686.03 838.81 697.95 1027.9C707.32 1176.65 619.06 1278.41 491.91 1286.44C339.28 1296.07 255.26 1206.02 255.26 1206.02L287.6 1068.41C287.6 1068.41 372.18 1132.25 439.88 1127.97C484.09 1125.16 499.89 1089.19 498.3 1063.75C491.65 958.45 318.77 964.66 307.85 791.64C298.65 646.04 394.24 498.5 605.16 485.2C686.42 479.97 728 500.7 728 500.7Z"" /></svg>";
            }
        }
        /// <summary>
        /// Another constant SVG string, excluded from JSON so serialized item data carries no
        /// markup.
        /// </summary>
        [JsonIgnore]
        public string GalnorioLogo
        {
            get
            {
                return @"<svg viewBox=""0 0 652 476"" xmlns=""http://www.w3.org/2000/svg"" class=""h-[1em] w-auto"" aria-hidden=""true""><path fill=""#D41B31"" fill-rule=""evenodd"" d=""M627.494 233.479C531.075 243.053 421.894 202.471 373.465 0L643 0C648.523 0 652.419 5.314 651.706 11.844L627.494 233.479ZM609.806 395.387L601.922 467.562C601.412 472.229 597.235 476 592.59 476L59.41 476C54.765 476 50.588 472.229 50.078 467.562L0.294 11.844C-0.419 5.314 3.477 0 9 0L202.289 0C232.135 122.291 330.968 401.875 609.806 395.387Z""></path></svg>";
            }
        }
        /// <summary>
        /// Relay command bound to the moredetails.ecom.Shopify.Published checkbox.
        /// When the toggled-to value is "published", publishes the product on Shopify
        /// via ShopifySyncHelper.PublishProductAsync. When the toggled-to value is
        /// "unpublished", pulls the product back via ShopifySyncHelper.UnpublishProductAsync.
        ///
        /// If the product has no Shopify id yet, the checkbox is reverted and a
        /// message is shown instead.
        /// </summary>
        [JsonIgnore]
        public System.Windows.Input.ICommand ToggleShopifyPublishCommand
        {
            // Every read of this property creates a new RelayCommand. The command holds no state
            // of its own, so each instance behaves the same and runs OnToggleShopifyPublish.
            get
            {
                return new ZendeRix.Models.RelayCommand(async _ =>
                {
                    await OnToggleShopifyPublish();
                });
            }
        }

        /// <summary>
        /// Reads the Shopify block of the item being edited and checks that its id parses to a
        /// non-zero long. It then calls the publish or unpublish helper depending on the checkbox's
        /// new value. On any failure it sets Published back to the value it had before the click.
        /// </summary>
        private async Task OnToggleShopifyPublish()
        {
            var sh = ItemTemp?.moredetails?.ecom?.Shopify;
            // When the item has no moredetails, ecom or Shopify block, nothing is sent and the
            // checkbox value is left as the binding set it.
            if (sh == null) return;

            // The binding has already updated `sh.Published` to the NEW value by the
            // time the command runs, so `sh.Published == true` means "the user just checked Publish".
            if (string.IsNullOrWhiteSpace(sh.id) || !long.TryParse(sh.id, out long productId) || productId == 0)
            {
                // Publish requires an existing Shopify product. Revert the checkbox
                // and tell the user to link it first.
                sh.Published = !sh.Published;
                // The message is shown only after the checkbox has already been reverted. For
                // example, an id of "abc" fails TryParse and ends here, while "12345" passes and
                // becomes productId 12345.
                ZendeRix.cs.MessageBox2.GetService().ShowE("This item is not linked to a Shopify product yet — link it first via Shopify Item Sync.", "", 2);
                return;
            }

            // The new value is copied before any await. Rollback and the choice of helper then
            // both use the value the user clicked, not whatever sh.Published holds after the
            // network call.
            bool nowPublished = sh.Published;

            try
            {
                // Declared outside the branch so both the publish and unpublish results go through
                // the one success check below.
                ZendeRix.Models.ShopifyApiResponse<ZendeRix.Models.ShopifyProduct> resp;
                if (nowPublished)
                    resp = await ZendeRix.Helper.ShopifySyncHelper.PublishProductAsync(productId);
                else
                    resp = await ZendeRix.Helper.ShopifySyncHelper.UnpublishProductAsync(productId);

                // A null response and a response with IsSuccess false are handled the same way.
                // For example, if the user checks Publish (nowPublished true) and the call fails,
                // Published is set back to false.
                if (resp == null || !resp.IsSuccess)
                {
                    // Rollback the checkbox so the UI stays consistent with reality.
                    sh.Published = !nowPublished;
                    // Uses the helper's own Message when one is present and falls back to a fixed
                    // text when the response is null or has no message.
                    ZendeRix.cs.MessageBox2.GetService().ShowE(
                        resp?.Message ?? "Failed to update publish status on Shopify.", "", 2);
                }
            }
            catch (System.Exception ex)
            {
                // An exception thrown by either helper gets the same rollback as a failed
                // response, and its message is shown to the user.
                sh.Published = !nowPublished;
                ZendeRix.cs.MessageBox2.GetService().ShowE(
                    "Could not change publish status: " + ex.Message, "", 2);
            }
        }

        /// <summary>
        /// Computed from the stock access settings on every read. Nothing in this class raises a
        /// change notification for it, so bindings see a new value only when they re-read the
        /// property.
        /// </summary>
        [JsonIgnore]
        public bool ShowGuaranteeWarranty
            => PelbevanPref._accessLimit.stock.ShowGuaranteeWarranty;

        /// <summary>
        /// Only stored here. Nothing in this file reads or sets it.
        /// </summary>
        [JsonIgnore]
        public bool SuppressWarrantyCheckboxEvent { get; set; }

        /// <summary>
        /// Opens the "Warranty / Guarantee" dialog when set.
        /// </summary>
        [JsonIgnore]
        public Action<Action<bool>> ShowWarrantyGuaranteeEditorFn { get; set; }

        /// <summary>
        /// Each read creates a new command that calls ShowWarrantyGuaranteeEditorFn. If no delegate
        /// has been assigned, executing the command does nothing.
        /// </summary>
        [JsonIgnore]
        public System.Windows.Input.ICommand OpenWarrantyGuaranteeCommand
        {
            get
            {
                return new ZendeRix.Models.RelayCommand(_ =>
                {
                    // Passes null as the Action<bool> callback, so a dialog opened this way gets
                    // no completion callback from the command.
                    ShowWarrantyGuaranteeEditorFn?.Invoke(null);
                });
            }
        }

        /// <summary>
        /// Marks the view model as edited through IsBulkEdit and raises a change for
        /// WarrantyGuaranteeSummary, which is computed and has no setter to raise it.
        /// </summary>
        public void NotifyWarrantyGuaranteeChanged()
        {
            // Set before the notification so any handler reacting to the summary change already
            // sees IsBulkEdit as true.
            IsBulkEdit = true;
            OnPropertyChanged("WarrantyGuaranteeSummary");
        }

        public void ClearWarrantyGuarantee()
        {
            // Clearing depends on the Dispose of the warranty object. If any link in the chain is
            // null, Dispose is skipped but the notification is still raised.
            ItemTemp?.moredetails?.WarrantyGuarantee?.Dispose();
            NotifyWarrantyGuaranteeChanged();
        }

        /// <summary>
        /// Returns an empty string when ItemTemp, moredetails, WarrantyGuarantee or its Summary is
        /// null, so bound text never gets null.
        /// </summary>
        [JsonIgnore]
        public string WarrantyGuaranteeSummary
            => ItemTemp?.moredetails?.WarrantyGuarantee?.Summary ?? string.Empty;

        /// <summary>
        /// Loads the lookup data the editor needs while keeping the current item's selections.
        /// Supplier, purchase tax, categories and quantity unit are copied before the loads and
        /// written back afterward. It must run after ItemTemp is set, because ItemTemp is
        /// dereferenced without a null check.
        /// </summary>
        public async Task InitializeItemMasterAgainstConfig()
        {
            // Saved here and written back only after the supplier list and location loads have
            // finished.
            string supplier = ItemTemp.Supplier;
            // With PurchaseTaxDiff true the item's own PurchaseTax is used. With it false or
            // moredetails null, VAT is used, so an item with VAT 18 and no separate purchase tax
            // gets 18.
            var purchaseTax = ItemTemp.moredetails?.PurchaseTaxDiff == true ? ItemTemp.moredetails.PurchaseTax : ItemTemp.VAT;
            PurchaseTax = purchaseTax;
            // These three flags are turned on before ItemTypeChanged runs, so that call sees them
            // already enabled.
            canTranslate = true;
            canHsnSearch = true;
            canChangePurchaseTax = true;
            ItemTypeChanged();
            // Null category parts are saved as empty strings, so the restore below writes ""
            // rather than null.
            var category = ItemTemp.Category ?? string.Empty;
            var main = ItemTemp.main ?? string.Empty;
            var sub = ItemTemp.sub ?? string.Empty;

            // The flag is on only while categories load. The finally block turns it off even if
            // LoadCategories throws.
            _suppressCategorySelectionSync = true;
            try
            {
                await _itemCategory.LoadCategories();
            }
            finally
            {
                _suppressCategorySelectionSync = false;
            }

            // Restore category selection
            ItemTemp.Category = category;
            ItemTemp.main = main;
            ItemTemp.sub = sub;
            // Selections are restored before Task.Yield and again after it. The second pass
            // re-applies the values once queued binding updates have run.
            RestoreCategorySelections();

            await Task.Yield();                 // allow binding updates to settle

            // Same values as the first restore, written again after the yield.
            ItemTemp.Category = category;
            ItemTemp.main = main;
            ItemTemp.sub = sub;
            RestoreCategorySelections();

            await SupplierModel._SupplierList.LoadSupplier();
            // The count of CodeAdvList is passed to CreateCode, with 0 when moredetails or the
            // list is absent.
            codeAdvSingle.CreateCode(ItemTemp.moredetails?.CodeAdvList?.Count() ?? 0);
            codeAdvSingle.tax = ItemTemp.VAT;
            // Falls back to 0 when moredetails or moreDetials is null.
            CessPercent = ItemTemp.moredetails?.moreDetials?.Cess ?? 0;
            TempMultiPrice.Tax = ItemTemp.VAT;

            // The unit is saved before the unit list reloads and the UoM list is refreshed, and is
            // written back just after.
            string qtyin = ItemTemp.Quantityin;

            await _qtyInList.LoadUnitsInDB();


            RefreshAvailableUoMList();

            // A null or empty unit becomes "NOS". Any other value is written back unchanged.
            if (string.IsNullOrEmpty(qtyin))
            {
                ItemTemp.Quantityin = "NOS";
            }
            else
            {
                ItemTemp.Quantityin = qtyin;
            }

                    // After barcodes load, change notifications for each lookup list make bound
                    // controls read them again.
                    LoadBarcodeLoad();
            OnPropertyChanged("BarcodeModels");
            OnPropertyChanged("CompanyList");
            OnPropertyChanged("BrandList");
            OnPropertyChanged("PatternList");
            OnPropertyChanged("ColorList");
            OnPropertyChanged("SizeList");
            OnPropertyChanged("PartNoList");
            OnPropertyChanged("ArticleNoList");

            // Awaited before the final restores, so the supplier and tax writes below come after
            // the location data has loaded.
            await LoadActiveLocation();

            // Supplier, purchase tax, unit and categories are applied once more as the last step,
            // after all loads.
            ItemTemp.Supplier = supplier;
            PurchaseTax = purchaseTax;
            NudgeQuantityinSelection(ItemTemp.Quantityin);
            RestoreCategorySelections();

            // The pending child is cleared before BeginEditChild, so a later run of this method
            // does not open the same child again.
            if (_childToEditOnLoad != null)
            {
                var target = _childToEditOnLoad;
                _childToEditOnLoad = null;
                BeginEditChild(target);
            }
        }
    }
}
