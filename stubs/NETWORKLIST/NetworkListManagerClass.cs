// Stand-in for the Windows Network List Manager COM interop (NETWORKLIST, see NETWORKLIST.csproj): only the
// coclass the agent creates; the interfaces it queries from it are declared in the agent
// (NetworkListComInterop.NetworkListInterfaces). Creating it needs Windows COM.
using System.Runtime.InteropServices;

namespace NETWORKLIST
{
    /// <summary>
    /// The NetworkListManager coclass (CLSID_NetworkListManager).
    /// </summary>
    [ComImport, Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")]
    public class NetworkListManagerClass
    {
    }
}
