/*
 * Carries a success flag plus message, SQL text and related details as strings.
 */
namespace ZendeRix.Models
{
    public class ResponseHelpMsg
    {
        public bool success { get; set; }
        /// <summary>
        /// Strings default to empty rather than null; success defaults to false.
        /// </summary>
        public bool isreplay { get; set; } = false;
        public string message { get; set; } = "";
        public string sql { get; set; } = "";
        public string funtionx { get; set; } = "";
        public string fromx { get; set; } = "";
        public string time { get; set; } = "";
    }
}
