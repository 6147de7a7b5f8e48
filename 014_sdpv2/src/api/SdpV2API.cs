using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using sdpv2.api.constants;
using sdpv2.api.interfaces;
using sdpv2.api.model;
using sdpv2.utils;

namespace sdpv2.api
{
    /// <summary>
    /// ISdpV2API over the native sdpv2-client.dll: loads the file, hands its
    /// sdpv2_initializeLibrary export the consumer, registers that consumer for every event the
    /// library raises and drives the ISdpV2Library it gets back. The library's calls report a
    /// failing HRESULT as a COMException, which is logged and turned into false or a status.
    /// </summary>
    public class SdpV2API : ISdpV2API
    {
        private readonly object _lockObject = new object();
        private readonly string _libraryFileName;
        private readonly Func<string, bool>? _libraryVerificationCallback;
        private readonly ILogger? _logger;
        private readonly SdpV2Consumer _consumer;
        private IntPtr _libraryHandle;
        private functions.sdpv2_finalizeLibrary? _finalizeLibraryFunction;
        private ISdpV2Library? _library;

        public event ISdpV2API.SdpV2EventDelegate? OnSDPv2Event;

        public List<Guid> AvailableEvents => event_ids.ToList();

        public SdpV2API(string consumerName, string libraryFileName, Func<string, bool>? libraryVerificationCallback = null, ILogger? logger = null)
        {
            if (string.IsNullOrEmpty(consumerName))
                throw new ArgumentNullException(nameof(consumerName));
            if (string.IsNullOrEmpty(libraryFileName))
                throw new ArgumentNullException(nameof(libraryFileName));

            _libraryFileName = libraryFileName;
            _libraryVerificationCallback = libraryVerificationCallback;
            _logger = logger;
            _consumer = new SdpV2Consumer(consumerName, logger);
            _consumer.OnEvent += (eventId, eventData) => OnSDPv2Event?.Invoke(eventId, eventData);
        }

        public Task<bool> Initialize()
        {
            return Task.Run(() =>
            {
                lock (_lockObject)
                {
                    if (_library != null)
                    {
                        _logger?.Error("SDPv2 library is already initialized.");
                        return false;
                    }

                    if (!Path.IsPathFullyQualified(_libraryFileName) || _libraryVerificationCallback?.Invoke(_libraryFileName) == false)
                    {
                        _logger?.Error("SDPv2 library failed verification: " + _libraryFileName);
                        return false;
                    }

                    try
                    {
                        _libraryHandle = NativeMethods.LoadLibrary(_libraryFileName);
                        if (_libraryHandle == IntPtr.Zero)
                        {
                            _logger?.Error($"Failed to load {_libraryFileName}. Error: {Marshal.GetLastWin32Error()}");
                            return false;
                        }

                        var initializeLibrary = GetFunction<functions.sdpv2_initializeLibrary>(nameof(functions.sdpv2_initializeLibrary));
                        _finalizeLibraryFunction = GetFunction<functions.sdpv2_finalizeLibrary>(nameof(functions.sdpv2_finalizeLibrary));
                        ISdpV2Library library = null!;
                        int hr = initializeLibrary(_consumer, ref library);
                        if (hr != HRESULT.SDPV2_S_OK)
                        {
                            _logger?.Error($"sdpv2_initializeLibrary failed. Status: {SdpV2Statuses.FromHResult(hr)}");
                            Release();
                            return false;
                        }

                        _library = library;
                        // No initialization options are set.
                        _library.initialize("{}");
                        var eventsManager = (ISdpV2EventsManager)_library;
                        foreach (var eventId in AvailableEvents)
                        {
                            var id = eventId;
                            eventsManager.registerForEvent(ref id, _consumer);
                        }

                        return true;
                    }
                    catch (Exception ex)
                    {
                        _logger?.Error(ex, "SDPv2 library initialization failed. Status: " + SdpV2Statuses.FromHResult(ex.HResult));
                        Release();
                        return false;
                    }
                }
            });
        }

        public Task<bool> UnInitialize()
        {
            return Task.Run(() =>
            {
                lock (_lockObject)
                {
                    if (_library == null)
                    {
                        _logger?.Warn("SDPv2 library is not initialized. Cannot uninitialize.");
                        return false;
                    }

                    try
                    {
                        ((ISdpV2EventsManager)_library).unregisterFromAllEvents();
                        _library.uninitialize();
                    }
                    catch (COMException ex)
                    {
                        _logger?.Error(ex, "SDPv2 library uninitialize failed. Status: " + SdpV2Statuses.FromHResult(ex.HResult));
                    }

                    Release();
                    return true;
                }
            });
        }

        public Task<bool> Connect(string paramsJson, CancellationToken? cancellationToken = null)
        {
            return Call("connect", library => library.connect(paramsJson), cancellationToken);
        }

        public async Task<bool> Reconnect(string paramsJson)
        {
            return SdpV2Statuses.IsSuccess(await ReconnectWithStatus(paramsJson));
        }

        public Task<SdpV2Status> ReconnectWithStatus(string paramsJson)
        {
            return Task.Run(() =>
            {
                var library = _library;
                if (library == null)
                    return SdpV2Status.NotInitialized;

                try
                {
                    library.reconnect(paramsJson);
                    return SdpV2Status.Ok;
                }
                catch (COMException ex)
                {
                    _logger?.Error(ex, "SDPv2 reconnect failed. Status: " + SdpV2Statuses.FromHResult(ex.HResult));
                    return SdpV2Statuses.FromHResult(ex.HResult);
                }
            });
        }

        public Task<bool> Disconnect(CancellationToken? cancellationToken = null)
        {
            return Call("disconnect", library => library.disconnect(), cancellationToken);
        }

        private Task<bool> Call(string name, Action<ISdpV2Library> call, CancellationToken? cancellationToken)
        {
            return Task.Run(() =>
            {
                var library = _library;
                if (library == null)
                {
                    _logger?.Error($"SDPv2 {name}: library is not initialized");
                    return false;
                }

                try
                {
                    call(library);
                    return true;
                }
                catch (COMException ex)
                {
                    _logger?.Error(ex, $"SDPv2 {name} failed. Status: {SdpV2Statuses.FromHResult(ex.HResult)}");
                    return false;
                }
            }, cancellationToken ?? CancellationToken.None);
        }

        private T GetFunction<T>(string name) where T : Delegate
        {
            IntPtr address = NativeMethods.GetProcAddress(_libraryHandle, name);
            if (address == IntPtr.Zero)
                throw new EntryPointNotFoundException(name + " is not exported by " + _libraryFileName);
            return Marshal.GetDelegateForFunctionPointer<T>(address);
        }

        /// <summary>
        /// The library object goes first, then sdpv2_finalizeLibrary, then the module itself.
        /// </summary>
        private void Release()
        {
            if (_library != null)
            {
                Marshal.FinalReleaseComObject(_library);
                _library = null;
                _finalizeLibraryFunction?.Invoke();
            }

            _finalizeLibraryFunction = null;
            if (_libraryHandle != IntPtr.Zero)
            {
                NativeMethods.FreeLibrary(_libraryHandle);
                _libraryHandle = IntPtr.Zero;
            }
        }
    }
}
