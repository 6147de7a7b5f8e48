/*
 * Declares the IUnknown-based COM interface, bound to a fixed GUID, through which native code
 * reports an operation's final status.
 */
using System;
using System.Runtime.InteropServices;

namespace sdpv2
{
    namespace api
    {
        namespace interfaces
        {
            [ComVisible(true)]
            [Guid("53445076-3269-6E74-6610-50E3EF2F9F00")]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            [ComImport]
            public interface ISdpV2OperationStatusCallback
            {
                /// <summary>
                /// The status arrives as an HRESULT-style error-code integer, passed in only.
                /// </summary>
                void operationCompleted([In][MarshalAs(UnmanagedType.Error)] int OperationStatus);
            };
        }
    };
};
