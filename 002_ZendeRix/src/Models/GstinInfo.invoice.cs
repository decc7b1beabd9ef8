namespace ZendeRix.Models
{
    public partial class GstinInfo
    {
        /// <summary>
        /// The base address of the GST e-invoice (IRP) API the IRN is asked from (e.g. the NIC
        /// e-invoice API or the GSP's); IRNs are not asked for while it is empty.
        /// </summary>
        public string einvApiBaseUrl { get; set; } = "";
    }
}
