using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace tornevio.com;

/// <summary>
/// COM interface helpers, Windows only.
/// </summary>
public static class Helper
{
    /// <summary>
    /// Retrieve a COM interface from an object.
    /// </summary>
    /// <typeparam name="T">COM interface to retrieve</typeparam>
    /// <param name="sourceObject">Object to query</param>
    /// <returns>Specified interface from <paramref name="sourceObject"/> object</returns>
    /// <exception cref="ArgumentNullException"><paramref name="sourceObject"/> was <c>null</c>.</exception>
    /// <exception cref="COMException">A COM operation failed — check <c>HResult</c> for details. It will contain the error code used by Microsoft COM Interop.</exception>
    [SupportedOSPlatform("windows")]
    public static T QueryInterface<T>(object sourceObject)
    {
        if (sourceObject == null) throw new ArgumentNullException(nameof(sourceObject));

        /* GUID from the interface ----------------------- */
        var interfaceId = typeof(T).GUID;

        // The returned pointer carries its own reference count.
        var ptrToObject = Marshal.GetIUnknownForObject(sourceObject);

        /* Try to get the interface for that object from the object */

        nint interfacePointer;

        // The interface id comes from the Guid of T, so T must be a COM interface type carrying a
        // Guid attribute.
        HRESULT retval = Marshal.QueryInterface(ptrToObject, in interfaceId, out interfacePointer);
        Marshal.Release(ptrToObject);

        // Any status other than S_OK, including other success codes, is treated as a failure.
        if (retval != HRESULTValues.S_OK) throw new COMException($"Failed to retrieve interface {typeof(T).Name} ({interfaceId.ToString()})", retval);

        // The returned object wraps the pointer that QueryInterface handed out, so the cast to T
        // succeeds only if that object implements T.
        var wrapper = Marshal.GetObjectForIUnknown(interfacePointer);
        Marshal.Release(interfacePointer);
        return (T)wrapper;
    }
}
