/*
 * Drives a native process-protection component that guards the agent's own executables, switched
 * on and off by a feature flag. The constructor subscribes to the flag, and each change
 * synchronously runs a start or a stop. InitializeAsync creates the native API and must run before
 * StartAsync or StopAsync can do anything, because both return false while api is null. A one-slot
 * semaphore serializes initialize, start, stop and dispose, and a private state field records
 * whether protection is off, starting, running or stopping. The JSON config listing the protected
 * paths is built on first use and then cached.
 */
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.SwgAlwaysOn;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ProcessProtection
{
    public class ProcessProtector : ProtectionApiBase, IDisposable
    {
        #region fields and properties

        /// <summary>
        /// The same logger is handed to the native API, so its messages land in this class's log.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The native library is expected in the executable's directory; the path is computed once,
        /// when the type is first used.
        /// </summary>
        private static readonly string LibraryPath = Path.Combine(DorlaTorProcess.ExeDir, "cphsmon-client.dll");

        /// <summary>
        /// An initial count of 1 makes this a mutual-exclusion lock; each acquire is paired with a
        /// Release in a finally block.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1);

        /// <summary>
        /// Null until the first successful build; after that every call returns this same string.
        /// </summary>
        private string configJson;
        /// <summary>
        /// On an exception it logs and returns an empty string, which StartAsync treats as failure;
        /// configJson stays null, so the next start tries the build again.
        /// </summary>
        private string GetConfigJson()
        {
            try
            {
                if (configJson != null)
                {
                    return configJson;
                }

                // Seven entries, one per agent executable, plus the log level "info", serialized
                // as one JSON object.
                var config = new ProcessProtectionConfig()
                {
                    ProcessesToProtect = new List<ProtectedPathEntry>()
                    {
                        new ProtectedPathEntry()
                        {
                            Path = DorlaTorProcess.ServiceExePath,
                        },
                        new ProtectedPathEntry()
                        {
                            Path = DorlaTorProcess.UpdaterExePath,
                        },
                        new ProtectedPathEntry()
                        {
                            Path = DorlaTorProcess.OpenVpnExePath,
                        },
                        new ProtectedPathEntry()
                        {
                            Path = DorlaTorProcess.WgHostExePath,
                        },
                        new ProtectedPathEntry()
                        {
                            Path = DorlaTorProcess.HelperServiceExePath,
                        },
                        new ProtectedPathEntry()
                        {
                            Path = DorlaTorProcess.UiExePath,
                        },
                        new ProtectedPathEntry()
                        {
                            Path = DorlaTorProcess.OsQueryPath,
                        },
                    },

                    LogLevel = "info",
                };

                configJson = JsonConvert.SerializeObject(config);
                return configJson;
            }
            catch (Exception e)
            {
                logger.Error(e, "[ProcessProtection] Failed to generate process protection config");
                return string.Empty;
            }
        }

        /// <summary>
        /// Written by StartAsync and StopAsync while they hold the semaphore, and by
        /// UninitializeAsync when teardown succeeds.
        /// </summary>
        private ProtectionState protectionState = ProtectionState.None;

        /// <summary>
        /// A failed native stop leaves Stopping in place; a later StopAsync then retries, and
        /// StartAsync is not short-circuited because only Starting and StartedSucceeded count as
        /// running.
        /// </summary>
        private enum ProtectionState
        {
            None = 0,
            Starting = 1,
            StartedSucceeded = 2,
            Stopping = 3,
        }

        /// <summary>
        /// Null until TryCreateApi runs and again after UninitializeAsync; protected so a subclass
        /// can work with its own implementation.
        /// </summary>
        protected IProtectionApi api = null;

        #endregion

        #region ctor

        /// <summary>
        /// With a null manager it only logs, and no flag subscription is made; the object still
        /// responds to direct Initialize, Start and Stop calls.
        /// </summary>
        public ProcessProtector(GlobalConfigManager globalConfigManager)
        {
            if (globalConfigManager == null)
            {
                logger.Error("[ProcessProtection] failed to subscribe to: ffKey.agent.process.protection");
                return;
            }

            globalConfigManager.SubscribeToFeatureFlag(
                "ffKey.agent.process.protection",
                isEnabled => OnProcessProtectionFeatureFlagChanged(isEnabled));
        }

        /// <summary>
        /// Runs on whatever thread raises the flag callback and blocks it until the start or stop
        /// completes.
        /// </summary>
        private void OnProcessProtectionFeatureFlagChanged(bool isEnabled)
        {
            logger.Info($"[ProcessProtection] process protection flag changed: {isEnabled}");

            // !!!WARNING: sync wait on async method
            ChangeProcessProtectionAsync(isEnabled).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The enable path checks api itself to log a distinct message; the disable path relies on
        /// StopAsync's own null check.
        /// </summary>
        private async Task ChangeProcessProtectionAsync(bool isEnabled)
        {
            if (isEnabled)
            {
                logger.Info("[ProcessProtection] enable process protection request");
                if (api == null)
                {
                    logger.Error("[ProcessProtection] process protection API is not initialized.");
                    return;
                }

                if (!await StartAsync())
                {
                    logger.Error("[ProcessProtection] failed to start process protection.");
                    return;
                }

                logger.Info("[ProcessProtection] process protection started.");
            }
            else
            {
                logger.Info("[ProcessProtection] disable process protection request");
                if (!await StopAsync())
                {
                    logger.Error("[ProcessProtection] failed to stop process protection.");
                    return;
                }

                logger.Info("[ProcessProtection] process protection stopped.");
            }
        }

        /// <summary>
        /// Returns true only when it has just created the API; false means one already exists.
        /// Virtual so a subclass can supply a different API.
        /// </summary>
        protected virtual bool TryCreateApi()
        {
            if (api != null)
            {
                logger.Info("[ProcessProtection] already initialized");
                return false;
            }

            api = new NativeProtectionApi(
                productNameInKerberos: DorlaTorProcess.ProductName,
                libraryPath: LibraryPath,
                logger: logger);

            return true;
        }

        /// <summary>
        /// The first call creates and initializes the API; a second call finds api already set and
        /// returns true without calling the native initialize again.
        /// </summary>
        public virtual async Task<bool> InitializeAsync()
        {
            await semaphore.WaitAsync();
            try
            {
                if (!TryCreateApi())
                {
                    return true; // Already initialized, return SUCCESS
                }

                logger.Info("[ProcessProtection] initializing process protection...");

                if (await api?.InitializeAsync())
                {
                    logger.Info("[ProcessProtection] initialization succeeded");
                    return true;
                }

                logger.Error("[ProcessProtection] initialization failed");
                return false;
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Does not take the semaphore itself, because Dispose calls it while already holding it.
        /// The finally block clears api whether teardown succeeds, fails or throws, so afterwards
        /// Start and Stop return false until InitializeAsync runs again.
        /// </summary>
        public virtual async Task<bool> UninitializeAsync()
        {
            try
            {
                if (api != null && await api.DeinitializeAsync())
                {
                    logger.Info("[ProcessProtection] uninitialization succeeded");
                    protectionState = ProtectionState.None;
                    return true;
                }

                logger.Error("[ProcessProtection] uninitialization failed");
                return false;
            }
            finally
            {
                api = null;
            }
        }

        /// <summary>
        /// Idempotent: if the state is Starting or StartedSucceeded it returns true without calling
        /// the native API. Every failure path resets the state to None so that a later call can
        /// retry.
        /// </summary>
        public virtual async Task<bool> StartAsync()
        {
            await semaphore.WaitAsync();
            try
            {
                if (api == null)
                {
                    logger.Error("[ProcessProtection] API is not initialized");
                    return false;
                }

                if (protectionState == ProtectionState.Starting ||
                    protectionState == ProtectionState.StartedSucceeded)
                {
                    logger.Info("[ProcessProtection] process protection is already starting / started");
                    return true;
                }

                // Marked before the config build and the native call, so both failure branches
                // below must restore None.
                protectionState = ProtectionState.Starting;

                logger.Info("[ProcessProtection] starting process protection...");

                var config = GetConfigJson();
                if (string.IsNullOrEmpty(config))
                {
                    protectionState = ProtectionState.None;
                    logger.Error("[ProcessProtection] failed to generate process protection config");
                    return false;
                }

                var started = await api.StartAsync(config);
                logger.Info($"[ProcessProtection] start result: {started}");
                if (started)
                {
                    protectionState = ProtectionState.StartedSucceeded;
                    logger.Info("[ProcessProtection] started successfully");
                    return true;
                }

                protectionState = ProtectionState.None;
                logger.Error("[ProcessProtection] start process protection failed");
                return false;
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// When the state is already None it returns true without calling the native API.
        /// </summary>
        public virtual async Task<bool> StopAsync()
        {
            await semaphore.WaitAsync();
            try
            {
                if (api == null)
                {
                    logger.Error("[ProcessProtection] API is not initialized");
                    return false;
                }

                if (protectionState == ProtectionState.None)
                {
                    logger.Info("[ProcessProtection] process protection is already stopped");
                    return true;
                }

                // Unlike StartAsync, a failed stop does not roll the state back.
                protectionState = ProtectionState.Stopping;

                logger.Info("[ProcessProtection] stopping process protection...");

                var stopped = await api.StopAsync();
                logger.Info($"[ProcessProtection] stop result: {stopped}");
                if (stopped)
                {
                    protectionState = ProtectionState.None;
                    logger.Info("[ProcessProtection] stopped successfully");
                    return true;
                }

                logger.Error("[ProcessProtection] stop processProtection failed");
                return false;
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Waits synchronously for the semaphore so teardown cannot interleave with a start or stop
        /// in progress, then runs UninitializeAsync, which does not acquire the semaphore itself.
        /// </summary>
        public void Dispose()
        {
            semaphore.Wait();
            try
            {
                // !!!WARNING: synchronous wait on async
                UninitializeAsync().GetAwaiter().GetResult();
            }
            finally
            {
                semaphore.Release();
            }
        }

        #endregion
    }
}
