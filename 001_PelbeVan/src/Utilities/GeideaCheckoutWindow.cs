using System;
using System.Net;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Helper.Geidea;

namespace PelbeVan.Utilities
{
    /// <summary>
    /// The Geidea hosted payment page for one checkout session: loads Geidea's checkout script
    /// (hppScriptUrl) in a browser view and starts the payment of <c>sessionId</c>. The script's
    /// success, error and cancel callbacks end the window; <see cref="Result"/> holds the outcome
    /// (a closed window counts as cancelled).
    /// </summary>
    public class GeideaCheckoutWindow : Wpf.Ui.Controls.FluentWindow
    {
        private readonly string _sessionId;
        private readonly string _scriptUrl;
        private readonly WebView2 _web = new();

        public GeideaHppResult Result { get; private set; } = new() { Success = false, ResponseMessage = "Payment cancelled" };

        public GeideaCheckoutWindow(string sessionId, string hppScriptUrl)
        {
            _sessionId = sessionId ?? "";
            _scriptUrl = hppScriptUrl ?? "";
            Title = "Card payment";
            Width = 520;
            Height = 720;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = _web;
            Loaded += async (_, __) => await StartAsync();
        }

        private async System.Threading.Tasks.Task StartAsync()
        {
            if (_sessionId.Length == 0 || !Uri.TryCreate(_scriptUrl, UriKind.Absolute, out var script) || script.Scheme != Uri.UriSchemeHttps)
            {
                Finish(new GeideaHppResult { Success = false, ResponseMessage = "The payment session could not be started." });
                return;
            }
            try
            {
                await _web.EnsureCoreWebView2Async();
                _web.CoreWebView2.WebMessageReceived += OnMessage;
                _web.NavigateToString(Page(script.AbsoluteUri, _sessionId));
            }
            catch (Exception ex)
            {
                Finish(new GeideaHppResult { Success = false, ResponseMessage = ex.Message });
            }
        }

        /// <summary>The page that loads the checkout script and reports each callback to the window.</summary>
        private static string Page(string scriptUrl, string sessionId)
        {
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">"
                 + "<script src=\"" + WebUtility.HtmlEncode(scriptUrl) + "\"></script></head><body>"
                 + "<script>"
                 + "function send(s,d){window.chrome.webview.postMessage(JSON.stringify({status:s,data:d||{}}));}"
                 + "try{var payment=new GeideaCheckout(function(d){send('success',d);},function(d){send('error',d);},function(d){send('cancel',d);});"
                 + "payment.startPayment(" + JsonConvert.SerializeObject(sessionId) + ");}"
                 + "catch(e){send('error',{responseMessage:String(e)});}"
                 + "</script></body></html>";
        }

        private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            GeideaHppResult result;
            try
            {
                var msg = JObject.Parse(e.TryGetWebMessageAsString());
                string status = (string?)msg["status"] ?? "";
                var data = msg["data"] as JObject ?? new JObject();
                result = new GeideaHppResult
                {
                    Success = status == "success",
                    OrderId = (string?)data["orderId"] ?? "",
                    Reference = (string?)data["reference"] ?? "",
                    ResponseCode = (string?)data["responseCode"] ?? "",
                    ResponseMessage = (string?)data["responseMessage"] ?? (status == "cancel" ? "Payment cancelled" : ""),
                };
            }
            catch (Exception ex)
            {
                result = new GeideaHppResult { Success = false, ResponseMessage = ex.Message };
            }
            Finish(result);
        }

        private void Finish(GeideaHppResult result)
        {
            Result = result;
            Dispatcher.BeginInvoke(new Action(Close));
        }

        protected override void OnClosed(EventArgs e)
        {
            if (_web.CoreWebView2 != null)
                _web.CoreWebView2.WebMessageReceived -= OnMessage;
            _web.Dispose();
            base.OnClosed(e);
        }
    }
}
