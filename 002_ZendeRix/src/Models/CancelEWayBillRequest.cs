namespace ZendeRix.Models
{
    /// <summary>The e-way bill cancellation (action CANEWB): the bill, the NIC reason code and a remark.</summary>
    public class CancelEWayBillRequest
    {
        public string ewbNo { get; set; } = "";
        public int cancelRsnCode { get; set; }
        public string cancelRmrk { get; set; } = "";
    }
}
