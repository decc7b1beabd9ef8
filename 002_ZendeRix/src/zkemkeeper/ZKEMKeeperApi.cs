namespace zkemkeeper
{
    /// <summary>
    /// Mirror of the COM event delegate in vendor interop (namespace zkemkeeper).
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("FE9DED34-E159-408E-8490-B720A5E632C7", "zkemkeeper._IZKEMEvents_OnAttTransactionExEventHandler")]
    public delegate void _IZKEMEvents_OnAttTransactionExEventHandler([System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string EnrollNumber, [System.Runtime.InteropServices.In] int IsInValid, [System.Runtime.InteropServices.In] int AttState, [System.Runtime.InteropServices.In] int VerifyMethod, [System.Runtime.InteropServices.In] int Year, [System.Runtime.InteropServices.In] int Month, [System.Runtime.InteropServices.In] int Day, [System.Runtime.InteropServices.In] int Hour, [System.Runtime.InteropServices.In] int Minute, [System.Runtime.InteropServices.In] int Second, [System.Runtime.InteropServices.In] int WorkCode);
}
