// Stand-in for the ZATCA (Fatoora) portal client. Onboarding a CSID and clearing or reporting a
// signed invoice need the tax authority's service, which this build cannot reach; this part lets
// the program's own code run: no CSID is ever held, so the callers report that the e-invoice was
// not added to the portal.
namespace ZendeRix.cs
{
    public static partial class ZatcaHelper
    {
        /// <summary>The portal's CSID answer for this PC; null while none is held.</summary>
        public static object? _csidReponse { get; private set; }

        /// <summary>Loads the CSID of this PC; the stand-in has no portal, so none is held.</summary>
        public static Task InitializeCSR() => Task.CompletedTask;

        /// <summary>Signs and sends <paramref name="document"/>; without a portal nothing is sent and
        /// <paramref name="onSaved"/> is not run.</summary>
        public static Task<bool> GenerateEinvoice(object document, Func<Task> onSaved) => Task.FromResult(false);
    }
}
