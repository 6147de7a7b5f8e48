/*
 * Wraps the Windows network configuration COM API to bind or unbind a networking component on a
 * network adapter. Initialize creates the COM object, takes its write lock with a 5000 ms timeout,
 * and only then initializes it. BindComponent and UnbindComponent work only after Initialize has
 * succeeded. Each one finds the component by id and the adapter by bind name, changes the binding
 * and commits it with Apply. Dispose releases the lock if this instance took it, then
 * uninitializes the object and releases its interface references. COM errors are logged and
 * reported as false rather than thrown.
 */
using System;
using Zenrora.CrossSolution;
using HResultHelpers;
using System.Runtime.InteropServices;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using NLog;


namespace NetCfg
{
    public class NetCfgHelper : IDisposable
    {
        #region Members

        /// <summary>
        /// Shared by all instances and set once in the static constructor.
        /// </summary>
        private static readonly Logger _logger;
        /// <summary>
        /// Main configuration interface, set by Initialize and used by every operation and by
        /// Dispose.
        /// </summary>
        private NetCfgInterop.INetCfg  _netCfg;
        /// <summary>
        /// The same COM object as _netCfg, cast to the lock interface so the write lock can be
        /// taken and released.
        /// </summary>
        private NetCfgInterop.INetCfgLock  _netCfgCast;
        /// <summary>
        /// Set only at the end of a fully successful Initialize; BindComponent and UnbindComponent
        /// refuse to run while it is false.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// True only after AcquireWriteLock returned S_OK, so Dispose releases only a lock this
        /// instance holds.
        /// </summary>
        private bool _isLocked;
        #endregion

        #region Win32
  
        /// <summary>
        /// Creates the COM object in-process; Initialize casts the returned object to the
        /// interfaces it needs.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance(
            [In] ref Guid rclsid,
            [In, MarshalAs (UnmanagedType.IUnknown)]
            object pUnkOuter,
            [In]
            ComHResultHelper.ClassContext dwClsContext,
            [In] ref Guid riid,
            [Out,
            MarshalAs (UnmanagedType.Interface)]
            out object ppv
            );


        /// <summary>
        /// Frees COM-allocated memory, used here for the lock holder's name returned by
        /// AcquireWriteLock.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern void CoTaskMemFree(IntPtr ptr);

        #endregion

        /// <summary>
        /// Initializes the NetCfgHelper with COM objects and acquires the NetCfg write lock.
        /// </summary>
        /// <returns>Indicates whether initialization succeeded.</returns>
        public bool Initialize()
        {
            // A second call returns true without creating another object or taking the lock again.
            if (_isInitialized)
            {
                _logger.Warn("NetCfgHelper is already initialized");
                return true;
            }

            var applicationClassID = ComHResultHelper.NetworkClassGuidFirst;
            var networkConnectionsFoldersID = ComHResultHelper.NetworkClassGuidSecond;

            try
            {
                CoCreateInstance(ref applicationClassID, null, ComHResultHelper.ClassContext.CLSCTX_INPROC_SERVER, ref networkConnectionsFoldersID, out var networkConnectionsFolders);

                _netCfg  = (NetCfgInterop.INetCfg)networkConnectionsFolders;
                _netCfgCast = (NetCfgInterop.INetCfgLock) _netCfg;

                // The write lock is taken before INetCfg.Initialize; on failure this returns false
                // and _isInitialized stays false.
                if (!AcquireLock(5000u, DorlaTor.Core.DorlaTorProcess.ProductName))
                {
                    return false;
                }

                _netCfg.Initialize(IntPtr.Zero);
            }
            catch (COMException ex)
            {
                _logger.Error($"Failed to initialize INetCfg with status: {ex.ErrorCode}");
                return false;
            }

            _isInitialized = true;
            return true;
        }


        /// <summary>
        /// Acquires the NetCfg write lock.
        /// </summary>
        private bool AcquireLock(uint timeout, string productName)
        {
            try
            {
                // ptrHolderName is only read below when the result is S_FALSE.
                int hr = _netCfgCast.AcquireWriteLock(timeout, productName, out var ptrHolderName); 
                // Only S_OK marks the lock as held, so Dispose knows to release it.
                if (hr == ComHResultHelper.SuccessCode())
                {
                    _isLocked = true;
                    return true;
                }
                // S_FALSE means another client already holds the lock; the holder's name may come
                // back as a COM-allocated Unicode string, which is freed after it is logged.
                if (hr == ComHResultHelper.SuccessFalseCode())
                {
                    if (ptrHolderName == IntPtr.Zero)
                        _logger.Warn("NetCfgWriteLock is already acquired, failed to get by whom");
                    else
                    {
                        _logger.Warn("NetCfgWriteLock is already acquired by " + Marshal.PtrToStringUni(ptrHolderName));
                        CoTaskMemFree(ptrHolderName);
                    }
                }
                    

            }
            catch (COMException ex)
            {
                _logger.Error($"Failed to acquire NetCfgWriteLock with status: {ex.ErrorCode}");
            }
            // Reached for S_FALSE, for any other HRESULT and after a COMException; only S_OK
            // returns true.
            return false;
        }

        /// <summary>
        /// Enumerates the NetCfg components of a class and finds one by bind name
        /// </summary>
        /// <returns>INetCfgComponent</returns>
        private NetCfgInterop.INetCfgComponent  FindComponentByBindName(Guid guid, string bindName)
        {
            try
            {
                _netCfg.EnumComponents(guid, out var netCfgComponentClass);
                // Asks for one component at a time and stops on any non-S_OK result or a fetch
                // count other than 1, so an empty class yields null.
                while (netCfgComponentClass.Next(1, out var netCfgComponent, out var fetched) == ComHResultHelper.SuccessCode() && fetched == 1)
                {
                    string name;
                    var hr = netCfgComponent.GetBindName(out name);
                    // A component without a bind name is logged with GetBindName's HRESULT and
                    // skipped, and the search goes on.
                    if(string.IsNullOrEmpty(name))
                    {
                        _logger.Error($"Failed to get bind name with status: {hr}");
                        continue;
                    }
                    // string.Equals here is an ordinal, case-sensitive match, and the first
                    // matching component is returned.
                    if (name.Equals(bindName))
                        return netCfgComponent;
                }
            }
            catch (COMException ex)
            {
                _logger.Error($"Failed to find component by bind name with status: {ex.ErrorCode}");
            }
            return null;
        }

        /// <summary>
        /// Unbinds a specific networking component from a network adapter.
        /// </summary>
        /// <param name="componentId">The bind name of the networking component to unbind.</param>
        /// <param name="nicId">The NIC ID of the adapter to unbind.</param>
        /// <returns>Indicates whether the requested unbinding succeeded.</returns>
        public bool UnbindComponent(string componentId, string nicId)
        {
            if (!_isInitialized)
            {
                _logger.Error("NetCfgHelper is not initialized");
                return false;
            }

            try
            {
                // A null result means no component with this id was found, which is reported as
                // false without throwing.
                _netCfg.FindComponent(componentId, out var netCfgComponentClass);
                if (netCfgComponentClass == null)
                {
                    _logger.Warn($"Failed to find component with id: {componentId}");
                    return false;
                }
                // The adapter is searched only within the adapter class, and nicId must equal its
                // bind name exactly.
                var networkInterface = FindComponentByBindName(ComHResultHelper.NetworkAdapterClassGuid, nicId);
                if (networkInterface == null)
                {
                    _logger.Warn($"Failed to find interface component with bind name: {nicId}");
                    return false;
                }
                ((NetCfgInterop.INetCfgComponentBindings)netCfgComponentClass).UnbindFrom(networkInterface);
                // Commits the pending unbind. Without Apply, the change made through the bindings
                // interface is not written.
                _netCfg.Apply();
                return true;
            }
            catch (COMException ex)
            {
                _logger.Error($"Failed to unbind component {componentId} from NicId: {nicId} with status: {ex.ErrorCode}.");
                return false;
            }
        }


        /// <summary>
        /// Binds a specific networking component to a network adapter.
        /// </summary>
        /// <param name="componentId">The bind name of the networking component to bind.</param>
        /// <param name="nicId">The NIC ID of the adapter to bind.</param>
        /// <returns>Indicates whether the requested binding succeeded.</returns>
        public bool BindComponent(string componentId, string nicId)
        {
            if (!_isInitialized)
            {
                _logger.Error("NetCfgHelper is not initialized");
                return false;
            }

            try
            {
                _netCfg.FindComponent(componentId, out var netCfgComponentClass);
                if (netCfgComponentClass == null)
                {
                    _logger.Error($"Failed to find component with id: {componentId}");
                    return false;
                }
                var networkInterface = FindComponentByBindName(ComHResultHelper.NetworkAdapterClassGuid, nicId);
                if (networkInterface == null)
                {
                    _logger.Error($"Failed to find interface component with bind name: {nicId}");
                    return false;
                }
                string name;
                networkInterface.GetDisplayName(out name);
                ((NetCfgInterop.INetCfgComponentBindings)netCfgComponentClass).BindTo(networkInterface);
                // Commits the pending bind, the same way UnbindComponent does.
                _netCfg.Apply();
                return true;
            }
            catch (COMException ex)
            {
                _logger.Error($"Failed to bind {componentId} to {nicId} with status: {ex.ErrorCode}");
            }
            return false;
        }

        /// <summary>
        /// Releases the NetCfg write lock and releases created COM objects.
        /// </summary>
        public void Dispose()
        {
            // Skips cleanup only when no COM object was ever created. If Initialize failed after
            // CoCreateInstance, _netCfg is set, so the cleanup below still runs.
            if (!_isInitialized && _netCfg == null)
                return;

            try
            {


                // The lock is released only when AcquireLock recorded it as held.
                if (_isLocked)
                    _netCfgCast.ReleaseWriteLock();

                _netCfg.Uninitialize();
                // Both fields refer to the same object, and each one is passed to
                // ReleaseComObject.
                Marshal.ReleaseComObject(_netCfgCast);
                Marshal.ReleaseComObject(_netCfg);
            }
            catch (COMException ex)
            {
                _logger.Error($"Failed to dispose netCfg with hResult: {ex.ErrorCode}");
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to release COM object with error: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs once, before the type is first used, so the logger exists before any instance logs.
        /// </summary>
        static NetCfgHelper()
        {
            _logger = LogManager.GetCurrentClassLogger();
        }
    }
}
