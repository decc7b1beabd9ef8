/*
 * Callback signature for a COM attendance transaction event: the enroll number arrives as a BSTR,
 * then integer validity, state, verify and timestamp fields.
 */
using System.Runtime.InteropServices;
namespace zkemkeeper
{
	/// <summary>
	/// Marks an embedded interop type matched to the COM type by GUID and name.
	/// </summary>
	[TypeIdentifier("FE9DED34-E159-408E-8490-B720A5E632C7", "zkemkeeper._IZKEMEvents_OnAttTransactionExEventHandler")]
	public delegate void _IZKEMEvents_OnAttTransactionExEventHandler([MarshalAs(UnmanagedType.BStr)][In] string EnrollNumber, [In] int IsInValid, [In] int AttState, [In] int VerifyMethod, [In] int Year, [In] int Month, [In] int Day, [In] int Hour, [In] int Minute, [In] int Second, [In] int WorkCode);
}
