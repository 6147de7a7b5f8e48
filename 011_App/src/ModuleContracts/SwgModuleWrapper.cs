/*
 * Adapts a COM callback object to IProcessControl by querying it for IOperationHostExtended once,
 * in the constructor, and forwarding each call to that interface. Every forwarded call except
 * Cancel passes a zeroed reserved value by reference. Launch and terminate first run the pre-start
 * or pre-stop callback, when one is set, on the queried interface. Terminate forwards to Subscribe
 * and query forwards to GetStatus. Cancel catches and logs COMException; the other calls let
 * exceptions reach the caller.
 */
using System;
using System.Runtime.InteropServices;
using Ace;
using ComBridge.Handlers;
using FireflyModules;
using ProcessControl;
using DorlaTor.Core.Extensions;
using NLog;

namespace ModuleContracts
{
    /// <summary>
    /// Thin proxy over the native SWG COM module. It only forwards calls, running the optional
    /// pre-start and pre-stop callbacks before the launch and termination calls.
    /// </summary>
    internal class SwgModuleWrapper : IProcessControl
    {
        private IOperationHostExtended m_SwgModule;
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        private Action<IOperationHostExtended> m_PreStartCallback;
        private Action<IOperationHostExtended> m_PreStopCallback;

        public SwgModuleWrapper(IComCallback swgModule)
        {
            if (swgModule == null) throw new ArgumentNullException(nameof(swgModule));
            // The constructor rejects a null argument. The queried interface is kept for the
            // wrapper's lifetime, and every forwarded call uses it.
            m_SwgModule = COMHelper.QueryInterface<IOperationHostExtended>(swgModule);
        }

        public void LaunchProcess(string initParams, ICompletionCallback action)
        {
            // The null-conditional invoke skips the hook when none is set. It runs synchronously,
            // so anything it does to the module happens before Initialize.
            GetPreStartCallback()?.Invoke(m_SwgModule);
            nint reserved = 0;
            m_SwgModule.Initialize(initParams, action, ref reserved);
        }

        public void TerminateProcess(string paramsJson, ICompletionCallback statusCallback)
        {
            GetPreStopCallback()?.Invoke(m_SwgModule);
            nint reserved = 0;
            m_SwgModule.Subscribe(paramsJson, statusCallback, ref reserved);
        }

        public void start(string paramsJson, ICompletionCallback statusCallback)
        {
            nint reserved = 0;
            m_SwgModule.start(paramsJson, statusCallback, ref reserved);
        }

        public void stop(string paramsJson, ICompletionCallback statusCallback)
        {
            nint reserved = 0;
            m_SwgModule.stop(paramsJson, statusCallback, ref reserved);
        }

        public void QueryProcess(string paramsJson, ICompletionCallback statusCallback)
        {
            nint reserved = 0;
            m_SwgModule.GetStatus(paramsJson, statusCallback, ref reserved);
        }

        public void CancelProcess(string swgConfig)
        {
            try
            {
                m_SwgModule.Cancel(swgConfig);
            }
            catch (COMException ex)
            {
                // Only COMException is caught; the caller gets no failure signal, only the logged
                // HRESULT.
                s_logger.Error(ex, $"COMException in updateConfiguration. HRESULT: {ex.ErrorCode}");
            }
        }

        public Action<IOperationHostExtended> GetPreStartCallback()
        {
            return m_PreStartCallback;
        }

        /// <summary>
        /// Replaces any earlier callback; passing null turns the pre-start hook off.
        /// </summary>
        public void SetPreStartCallback(Action<IOperationHostExtended> callback)
        {
            m_PreStartCallback = callback;
        }

        public Action<IOperationHostExtended> GetPreStopCallback()
        {
            return m_PreStopCallback;
        }

        /// <summary>
        /// Replaces any earlier callback; passing null turns the pre-stop hook off, so
        /// TerminateProcess goes straight to Subscribe.
        /// </summary>
        public void SetPreStopCallback(Action<IOperationHostExtended> callback)
        {
            m_PreStopCallback = callback;
        }
    }
}
