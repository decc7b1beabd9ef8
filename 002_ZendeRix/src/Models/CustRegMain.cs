namespace ZendeRix.Models
{
    /// <summary>
    /// A customer register card filled in for printing (certificates, print templates): the card
    /// and its field values (CustReg, read from the card's JSON).
    /// </summary>
    public class CustRegMain : IDisposable
    {
        public CustRegisterCard CustReg { get; set; } = new();

        public void Dispose()
        {
            CustReg?.Dispose();
        }
    }
}
