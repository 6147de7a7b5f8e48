/*
 * Adapts an sdpv2 SwgModule to ISwgModuleApi. It queries the module's COM ISwgModule interface
 * once in the constructor and forwards each lifecycle call to that interface. Each call passes the
 * JSON parameters and status callback through unchanged. The handle argument starts at zero, and
 * whatever the native side writes back into it is dropped when the method returns.
 */
using System;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Log;
using DorlaTor.Core.SwgAlwaysOn;
using static DorlaTor.Core.SwgAlwaysOn.SdpWindowsServiceWrapper;
using SWGCallBack = DorlaTor.Core.SwgAlwaysOn.SdpWindowsServiceWrapper.SWGCallBack;
using sdpv2.api.constants;
using DorlaTor.Core.SwgAlwaysOn.Exceptions;
using sdpv2.api;

using SWGDLL;

namespace App.Swg.Module
{
    class SwgModuleWrapper : ISwgModuleApi
    {
        /// <summary>
        /// Assigned only in the constructor and used by all five forwarding methods.
        /// </summary>
        SWGDLL.ISwgModule _iswgModule;

        public SwgModuleWrapper(sdpv2.api.SwgModule swgModule)
        {
            // A null module fails here with ArgumentNullException instead of inside the COM query.
            if (swgModule == null)
            {
                throw new ArgumentNullException(nameof(swgModule));
            }

            _iswgModule = COMHelper.QueryInterface<SWGDLL.ISwgModule>(swgModule);
        }

        public void Connect(string paramsJson, SWGCallBack statusCallback)
        {
            IntPtr handle = IntPtr.Zero;
            _iswgModule.Connect(paramsJson, statusCallback, ref handle);
        }
        public void Disconnect(string paramsJson, SWGCallBack statusCallback)
        {
            IntPtr handle = IntPtr.Zero;
            _iswgModule.Disconnect(paramsJson, statusCallback, ref handle);
        }

        public void Start(string paramsJson, SWGCallBack statusCallback)
        {
            IntPtr handle = IntPtr.Zero;
            _iswgModule.Start(paramsJson, statusCallback, ref handle);
        }

        public void Stop(string paramsJson, SWGCallBack statusCallback)
        {
            IntPtr handle = IntPtr.Zero;
            // The COM interface spells this method in lower case, while the wrapper exposes it as
            // Stop.
            _iswgModule.stop(paramsJson, statusCallback, ref handle);
        }

        public void Pause(string paramsJson, SWGCallBack statusCallback)
        {
            IntPtr handle = IntPtr.Zero;
            _iswgModule.Pause(paramsJson, statusCallback, ref handle);
        }
    }
}
