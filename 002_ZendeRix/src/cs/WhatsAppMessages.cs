using System;
using System.Collections.Generic;

namespace ZendeRix.cs
{
    /// <summary>The body WhatsappHelper posts to the WhatsApp service.</summary>
    public class reqWhatsApp
    {
        public string systemid { get; set; } = "";
        public string refsys { get; set; } = "";
        public string mobile { get; set; } = "";
        public string caption { get; set; } = "";
        /// <summary>The file as Base64 text.</summary>
        public string media { get; set; } = "";
        public string filename { get; set; } = "";
        public string doctype { get; set; } = "";
        public string customer { get; set; } = "";
        public string loc { get; set; } = "";
        public object? invdetails { get; set; }
        public string shopname { get; set; } = "";
    }

    /// <summary>
    /// The service's reply to one call. status is the service's text ("Invoice Sent", "QR",
    /// "true" ...); qrcode, nextCheck (seconds) and stopCheck drive the login loop. APIResponse is
    /// set only when a reply was read, and WASent is cleared when nothing was sent (an expired
    /// subscription).
    /// </summary>
    public class WAResponseX
    {
        public string id { get; set; } = "";
        public string status { get; set; } = "";
        public string Message { get; set; } = "";
        public int? nextCheck { get; set; }
        public string qrcode { get; set; } = "";
        public bool? stopCheck { get; set; }
        public bool WASent { get; set; } = true;
        public bool APIResponse { get; set; }

        /// <summary>A reply was read, something was sent and the service did not answer "false".</summary>
        public bool IsSuccess => APIResponse && WASent && !string.Equals(status, "false", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The shared WhatsApp service's reply (status as a boolean).</summary>
    public class statusv2
    {
        public string id { get; set; } = "";
        public bool status { get; set; }
        public string message { get; set; } = "";
        public int? nextCheck { get; set; }
        public string qrcode { get; set; } = "";
        public bool? stopCheck { get; set; }
    }

    /// <summary>The reply to a bulk send; status is "true" when the messages were delivered.</summary>
    public class statusBulk
    {
        public string status { get; set; } = "";
        public string response { get; set; } = "";
    }
}
