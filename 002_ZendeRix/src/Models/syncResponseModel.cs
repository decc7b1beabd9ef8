/*
 * Carries success, message and data as plain strings, all unset by default.
 */
namespace ZendeRix.Models
{
    public class syncResponseModel
    {
        public string success { get; set; }
        public string message { get; set; }
        public string data { get; set; }
    }
}
