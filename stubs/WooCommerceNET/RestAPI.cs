// Stand-in for the WooCommerceNET package (not served here): instead of calling a WooCommerce web
// shop over HTTP, each store address gets its own in-process shop (products, variations, categories,
// orders) that the v3 endpoints read and change.
using System;

namespace WooCommerceNET
{
    /// <summary>The address and credentials of a shop. Every RestAPI with the same address shares one in-process shop.</summary>
    public class RestAPI
    {
        public RestAPI(string url, string key, string secret, bool authorizedHeader = true)
        {
            Url = url;
            Key = key;
            Secret = secret;
            AuthorizedHeader = authorizedHeader;
        }

        public string Url { get; }

        public string Key { get; }

        public string Secret { get; }

        public bool AuthorizedHeader { get; }

        /// <summary>The shop behind this address; an empty address or missing key is refused as the web shop would.</summary>
        internal WooStore Store
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Url))
                    throw new WooException(0, "woocommerce_rest_no_url", "The store address is not set.");
                if (string.IsNullOrWhiteSpace(Key) || string.IsNullOrWhiteSpace(Secret))
                    throw new WooException(401, "woocommerce_rest_cannot_view", "Sorry, you cannot list resources.");
                return WooStore.For(Url);
            }
        }
    }

    /// <summary>An error answer of the shop (status code, error code and message).</summary>
    public class WooException : Exception
    {
        public WooException(int status, string code, string message) : base($"{code}: {message} (status {status})")
        {
            Status = status;
            Code = code;
        }

        public int Status { get; }

        public string Code { get; }
    }
}
