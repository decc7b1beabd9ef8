namespace ZendeRix.Models
{
    /// <summary>
    /// The e-way bill Part-B update (action VEHEWB): the bill, the new vehicle, where and in which
    /// state the goods start, why the vehicle is set or changed, and the transport document.
    /// </summary>
    public class UpdateVehicleRequest
    {
        public string ewbNo { get; set; } = "";
        public string vehicleNo { get; set; } = "";
        public string fromPlace { get; set; } = "";
        public int fromState { get; set; }
        /// <summary>NIC reason code, e.g. "3" for a changed vehicle, "4" for the first Part-B.</summary>
        public string reasonCode { get; set; } = "";
        public string reasonRem { get; set; } = "";
        public string transDocNo { get; set; } = "";
        /// <summary>dd/MM/yyyy.</summary>
        public string transDocDate { get; set; } = "";
    }
}
