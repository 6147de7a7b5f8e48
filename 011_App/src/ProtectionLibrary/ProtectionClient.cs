/*
 * Wraps a native protection library loaded from a file. Initialization loads the library, resolves
 * its initialize and finalize entry points, and gets an IProtectionManager from the initialize
 * call. That call is passed a consumer whose log event is routed into the optional logger. Start
 * and stop run on the thread pool, read the manager under the shared lock, query
 * ISelfProtectionManager on it and call into that interface. Start and StopProtectionAsync only do
 * work after InitializeAsync has succeeded.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DorlaTor.Core.Extensions;
using SRBnsaDmQw8vjpcjvFV.zufOSADfnQH5PasdMAy;
using DorlaTor.Core.DllLoader;
using LogLevel = Gn0AhkLcBoEjiBPhIPAU.LogLevel;
using NLog;

namespace ProtectionLibrary
{
	public class ProtectionClient : ClientBase
	{
		/// <summary>
		/// Serializes initialize, uninitialize and the manager reads in start and stop, so the
		/// loader, the delegates and the manager change together.
		/// </summary>
		private readonly object _syncRoot;

		private LibraryLoader _libraryLoader;

		private readonly string _libraryFileName;

		private readonly ILogger _logger;

		private bool _isInitialized;

		private InitializeDelegate _initializeLibrary;

		private FinalizeDelegate _finalizeLibrary;

		private ProtectionConsumer _consumer;

		private IProtectionManager _protectionManager;

		public ProtectionClient([In] string consumerName, [In] string libraryFileName, [In][Optional] ILogger logger)
		{
			_syncRoot = new object();
			if (string.IsNullOrEmpty(consumerName))
			{
				throw new ArgumentNullException("consumerName");
			}
			if (string.IsNullOrEmpty(libraryFileName))
			{
				throw new ArgumentNullException("libraryFileName");
			}
			_libraryFileName = libraryFileName;
			_logger = logger;
			_consumer = new ProtectionConsumer(consumerName);
			// OnLog is removed only in the finalizer, so the consumer keeps forwarding messages to
			// this client until then.
			_consumer.b8CHAvipsb += OnLog;
		}

		~ProtectionClient()
		{
			if (_consumer != null)
			{
				_consumer.b8CHAvipsb -= OnLog;
			}
		}

		public virtual Task<bool> InitializeAsync()
		{
			return Task.Run(() => RunInitialize());
		}

		private bool InitializeLibrary()
		{
			lock (_syncRoot)
			{
				try
				{
					// A second initialize without an uninitialize in between is refused rather
					// than reloading the library.
					if (_isInitialized)
					{
						_logger?.Error("API already initialized.");
						return false;
					}
					if (!EnsureLibraryLoaded())
					{
						return false;
					}
					if (_initializeLibrary == null)
					{
						_logger?.Error("protectionmon_initializeLibrary is null");
						return false;
					}
					// The native call fills _protectionManager by reference; its status is
					// compared with the value from SGcLpXLxRgtrN1P5obdS.vSILcpnYO18(), and any
					// other value fails.
					int num = _initializeLibrary(_consumer, ref _protectionManager);
					if (num != SGcLpXLxRgtrN1P5obdS.vSILcpnYO18())
					{
						_logger?.Error($"{"protectionmon_initializeLibrary"} failed. Status: {num}");
						return false;
					}
				}
				catch (Exception)
				{
					// Only an exception unloads the library on this path; a status mismatch
					// returns false with the library still loaded.
					UnloadLibrary();
					return false;
				}
				// The flag is set only after every step has succeeded, and still inside the lock.
				_isInitialized = true;
				return true;
			}
		}

		private bool UninitializeLibrary()
		{
			lock (_syncRoot)
			{
				// Not being initialized is only a warning: the cleanup still runs and the method
				// returns true either way.
				if (!_isInitialized)
				{
					_logger?.Warn("API is not initialized. cannot uninitialize");
				}
				// The manager is dropped before finalize and unload, so start and stop, which read
				// it under the same lock, then see null and return false.
				_protectionManager = null;
				if (_finalizeLibrary != null)
				{
					int status = _finalizeLibrary();
					_logger?.Info($"{"protectionmon_finalizeLibrary"} status: {status}");
				}
				UnloadLibrary();
				_isInitialized = false;
			}
			return true;
		}

		public virtual Task<bool> UninitializeAsync()
		{
			return Task.Run(() => RunUninitialize());
		}

		private bool UnloadLibrary()
		{
			if (_libraryLoader == null)
			{
				return false;
			}
			_logger?.Info("Unloading library for " + _libraryFileName);
			ReleaseLibrary();
			return true;
		}

		private void ReleaseLibrary()
		{
			// The delegates are cleared before the loader is disposed because they were resolved
			// from the library it holds.
			_initializeLibrary = null;
			_finalizeLibrary = null;
			_libraryLoader?.Dispose();
			_libraryLoader = null;
		}

		private bool LoadLibrary()
		{
			try
			{
				_libraryLoader = new LibraryLoader(_libraryFileName);
				return true;
			}
			catch (Exception ex)
			{
				_logger?.Error(ex, "Failed to load library from " + _libraryFileName);
				return false;
			}
		}

		private bool LoadFunctions()
		{
			try
			{
				// With no loader, the null-conditional leaves both delegates null, and
				// InitializeLibrary then reports the null initialize delegate.
				_initializeLibrary = _libraryLoader?.LoadFunction<InitializeDelegate>("protectionmon_initializeLibrary");
				_finalizeLibrary = _libraryLoader?.LoadFunction<FinalizeDelegate>("protectionmon_finalizeLibrary");
				return true;
			}
			catch (Exception ex)
			{
				_logger?.Error($"{ex} -> failed to load functions");
				// A failed lookup disposes the loader, so a later initialize finds no loader and
				// loads the file again.
				ReleaseLibrary();
				return false;
			}
		}

		private bool EnsureLibraryLoaded()
		{
			if (_libraryLoader != null)
			{
				_logger?.Warn("library already loaded from: " + _libraryFileName);
				// An existing loader means a load is already in place, so this returns false
				// instead of loading twice.
				return false;
			}
			if (!LoadLibrary())
			{
				_logger?.Error("Failed to load library");
				return false;
			}
			return LoadFunctions();
		}

		private void OnLog(LogLevel type, string message)
		{
			switch (type)
			{
			case LogLevel.Error:
				_logger?.Error(message);
				break;
			case LogLevel.Info:
				_logger?.Info(message);
				break;
			case LogLevel.Warning:
				_logger?.Warn(message);
				break;
			case LogLevel.Trace:
				_logger?.Trace(message);
				break;
			default:
				// Levels without their own case are logged at Info, with the level in brackets
				// before the message.
				_logger?.Info($"[{type}] {message}");
				break;
			}
		}

		public virtual async Task<bool> Start([In] string paramsJson)
		{
			if (!_isInitialized)
			{
				_logger?.Error("API is not initialized");
				return false;
			}
			if (string.IsNullOrEmpty(paramsJson))
			{
				_logger?.Error("paramsJson is null or empty");
				return false;
			}
			// The native work runs on the thread pool so the calling thread is not blocked.
			return await Task.Run(() => StartProtection(paramsJson));
		}

		public virtual async Task<bool> StopProtectionAsync()
		{
			if (!_isInitialized)
			{
				_logger?.Error("API is not initialized");
				return false;
			}
			return await Task.Run(() => StopProtection());
		}

		private bool RunInitialize()
		{
			return InitializeLibrary();
		}

		private bool RunUninitialize()
		{
			return UninitializeLibrary();
		}

		/// <summary>
		/// The manager is read and referenced under the lock so it stays referenced even if
		/// uninitialize clears the field meanwhile.
		/// </summary>
		private bool StartProtection(string paramsJson)
		{
			IProtectionManager protectionManager;
			IntPtr unknown;
			lock (_syncRoot)
			{
				protectionManager = _protectionManager;
				if (protectionManager == null)
				{
					_logger?.Error("library instance is not available");
					return false;
				}
				// Paired with the Release in finally. Taking the IUnknown pointer adds the
				// reference that is released there.
				unknown = Marshal.GetIUnknownForObject(protectionManager);
			}
			ISelfProtectionManager selfProtectionManager = null;
			try
			{
				selfProtectionManager = protectionManager.QueryInterface<ISelfProtectionManager>();
				if (selfProtectionManager == null)
				{
					_logger?.Error("Failed to get ISelfProtectionManager interface");
					return false;
				}
				// Status handling matches initialize: only the value from
				// SGcLpXLxRgtrN1P5obdS.vSILcpnYO18() counts as success.
				int num = selfProtectionManager.lUILBicpLAh(paramsJson);
				if (num != SGcLpXLxRgtrN1P5obdS.vSILcpnYO18())
				{
					_logger?.Error($"Failed to start protection. Status: {num}");
					return false;
				}
				_logger?.Info("Start: Protection started successfully");
				return true;
			}
			catch (COMException ex)
			{
				// Only COMException is caught; other exceptions propagate after the finally block
				// has released the references.
				_logger?.Error(ex, "Start: Unexpected exception. Details: " + ex.Message);
				return false;
			}
			finally
			{
				// Releases the queried interface first and then the IUnknown reference taken under
				// the lock, on every path, failures included.
				if (selfProtectionManager != null)
				{
					Marshal.ReleaseComObject(selfProtectionManager);
				}
				Marshal.Release(unknown);
			}
		}

		/// <summary>
		/// Follows the same lock, reference and release pattern as StartProtection, but calls stop
		/// instead of passing the JSON parameters.
		/// </summary>
		private bool StopProtection()
		{
			IProtectionManager protectionManager;
			IntPtr unknown;
			lock (_syncRoot)
			{
				protectionManager = _protectionManager;
				if (protectionManager == null)
				{
					_logger?.Error("library instance is not available");
					return false;
				}
				unknown = Marshal.GetIUnknownForObject(protectionManager);
			}
			ISelfProtectionManager selfProtectionManager = null;
			try
			{
				selfProtectionManager = protectionManager.QueryInterface<ISelfProtectionManager>();
				if (selfProtectionManager == null)
				{
					_logger?.Error("Failed to get ISelfProtectionManager interface");
					return false;
				}
				int num = selfProtectionManager.stop();
				if (num != SGcLpXLxRgtrN1P5obdS.vSILcpnYO18())
				{
					_logger?.Error($"Failed to stop protection. Status: {num}");
					return false;
				}
				_logger?.Info("Stop: Protection stopped successfully");
				return true;
			}
			catch (COMException ex)
			{
				_logger?.Error(ex, "Stop: Unexpected exception. Details: " + ex.Message);
				return false;
			}
			finally
			{
				if (selfProtectionManager != null)
				{
					Marshal.ReleaseComObject(selfProtectionManager);
				}
				Marshal.Release(unknown);
			}
		}
	}
}
