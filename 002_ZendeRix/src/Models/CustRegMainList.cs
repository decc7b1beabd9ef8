/*
 * Holds an observable collection of customer registrations, which Dispose empties.
 */
using System.Collections.ObjectModel;

namespace ZendeRix.Models;
#nullable disable
public class CustRegMainList : IDisposable
{
    public ObservableCollection<CustRegMain> CustReg { get; set; } = new();

    public void Dispose()
    {
        CustReg.Clear();
    }

    /// <summary>
    /// MemberwiseClone copies only the reference to CustReg, so the copy shares the same
    /// collection, and disposing either one clears it for both.
    /// </summary>
    public CustRegMainList ShallowCopy()
    {
        return (CustRegMainList)MemberwiseClone();
    }
}
