/*
 * COM interface, bound by IUnknown and a fixed GUID, to a native firewall object that is
 * initialized, started with JSON parameters and rules, stopped, and given single rules.
 */
using System.Runtime.InteropServices;

namespace NativeInterop;

[ComImport]
[Guid("15952F3C-45B9-4C98-A639-C2EF01D51CAD")]
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface INativeFirewall
{
	void Initialize([MarshalAs(UnmanagedType.LPWStr)] string settings, nint handle);

	void start([MarshalAs(UnmanagedType.LPWStr)] string startParamsJSON, [MarshalAs(UnmanagedType.LPWStr)] string rulesJSON);

	uint Stop();

	uint ApplyRule([MarshalAs(UnmanagedType.LPWStr)] string rule);
}
