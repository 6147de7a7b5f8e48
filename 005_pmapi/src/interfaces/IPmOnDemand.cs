/*
 * Declares the COM on-demand measurement interface: measure starts a measurement reported through
 * a callback, and abandon cancels by passing that same callback.
 */
using System;
using System.Runtime.InteropServices;
using pm.api.constants;

namespace pm.api.interfaces
{
    [ComImport]
    [ComVisible(true)]
    [Guid("504D6569-6E74-664F-6E44-656D616E6401")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPmOnDemand
    {
        /// <summary>
        /// PreserveSig hands back the native HRESULT as an int instead of throwing, so callers must
        /// check the result themselves.
        /// </summary>
        [PreserveSig]
        int measure([In][MarshalAs(UnmanagedType.U4)] PmData data, [In][MarshalAs(UnmanagedType.Interface)] IPmMeasurementCallback callback);

        [PreserveSig]
        int abandon([In][MarshalAs(UnmanagedType.Interface)] IPmMeasurementCallback callback);
    }
}
