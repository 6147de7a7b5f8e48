using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using static DorlaTor.Core.Misc.ServiceAPIHelper;
using ServiceType = DorlaTor.Core.Misc.ServiceAPIHelper.ServiceType;

namespace DorlaTor.Core.Misc
{
    /// <summary>
    /// Installs, starts, stops, deletes and queries Windows services. Status and start/stop go
    /// through .NET's ServiceController, the rest through advapi32 (ServiceAPIHelper). The
    /// bool-returning calls log a failure and return false, so on a system without a service
    /// control manager they all answer false.
    /// </summary>
    public static class ServiceHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // Made when used: outside Windows the constructor throws, which in a static field would
        // break every call of this class.
        private static SecurityIdentifier Everyone => new SecurityIdentifier(WellKnownSidType.WorldSid, null);

        private const int PollIntervalMs = 250;

        public static bool ServiceExists(string serviceName)
        {
            return QueryServiceExists(serviceName) == true;
        }

        /// <summary>
        /// True or false when the service control manager answered, null when it could not be
        /// asked (no rights, not Windows).
        /// </summary>
        public static bool? QueryServiceExists(string serviceName)
        {
            try
            {
                return WithService(serviceName, SERVICE_QUERY_CONFIG, service => true);
            }
            catch (Win32Exception e) when (e.NativeErrorCode == ERROR_SERVICE_DOES_NOT_EXIST)
            {
                return false;
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"Cannot query whether service {serviceName} exists");
                return null;
            }
        }

        /// <summary>The command line the service is registered with, or null.</summary>
        public static string GetRegisteredBinaryPath(string serviceName)
        {
            try
            {
                return WithService(serviceName, SERVICE_QUERY_CONFIG, service => QueryConfig(service).lpBinaryPathName);
            }
            catch (Exception e)
            {
                Logger.Debug(e, $"Cannot read the binary path of service {serviceName}");
                return null;
            }
        }

        public static bool CreateService(string serviceName, string binaryPath, ServiceType serviceType,
            ServiceStartType startType, ServiceError errorControl, string displayName = null, string description = null)
        {
            IntPtr manager = IntPtr.Zero;
            IntPtr service = IntPtr.Zero;
            try
            {
                manager = OpenManager(SC_MANAGER_CONNECT | SC_MANAGER_CREATE_SERVICE);
                service = ServiceAPIHelper.CreateService(manager, serviceName, displayName ?? serviceName,
                    SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG, serviceType, startType, errorControl,
                    binaryPath, null, IntPtr.Zero, null, null, null);
                if (service == IntPtr.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                if (description != null)
                {
                    var info = new SERVICE_DESCRIPTION { lpDescription = description };
                    if (!ChangeServiceConfig2(service, SERVICE_CONFIG_DESCRIPTION, ref info))
                    {
                        Logger.Warn($"Cannot set the description of service {serviceName}: {Marshal.GetLastWin32Error()}");
                    }
                }

                Logger.Info($"Service {serviceName} created ({serviceType}, {startType}): {binaryPath}");
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, $"CreateService {serviceName} failed");
                return false;
            }
            finally
            {
                Close(service);
                Close(manager);
            }
        }

        public static bool DeleteService(string serviceName)
        {
            try
            {
                return WithService(serviceName, DELETE, service =>
                {
                    if (!ServiceAPIHelper.DeleteService(service))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    Logger.Info($"Service {serviceName} marked for deletion");
                    return true;
                });
            }
            catch (Exception e)
            {
                Logger.Error(e, $"DeleteService {serviceName} failed");
                return false;
            }
        }

        /// <summary>True when the service runs, starts, or was asked to start.</summary>
        public static bool StartServiceByName(string serviceName)
        {
            try
            {
                using var controller = new ServiceController(serviceName);
                if (controller.Status == ServiceControllerStatus.Running || controller.Status == ServiceControllerStatus.StartPending)
                {
                    return true;
                }
                controller.Start();
                Logger.Info($"Service {serviceName} start requested");
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Cannot start service {serviceName}");
                return false;
            }
        }

        /// <summary>True when the service is stopped, stopping, or was asked to stop.</summary>
        public static bool StopServiceByName(string serviceName)
        {
            try
            {
                using var controller = new ServiceController(serviceName);
                if (controller.Status == ServiceControllerStatus.Stopped || controller.Status == ServiceControllerStatus.StopPending)
                {
                    return true;
                }
                controller.Stop();
                Logger.Info($"Service {serviceName} stop requested");
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Cannot stop service {serviceName}");
                return false;
            }
        }

        /// <summary>
        /// Stops the service through the given stop command when there is one (the service's own
        /// "stop" verb, which a protected service obeys), else, or when that command fails,
        /// through the service control manager; then waits up to the timeout for Stopped.
        /// </summary>
        public static async Task<bool> StopServiceByNameAsyncEx(string serviceName, Func<Task<bool>> stopCallback, int timeoutMs)
        {
            if (CheckServiceState(serviceName, ServiceState.Stopped))
            {
                return true;
            }

            bool requested = false;
            if (stopCallback != null)
            {
                try
                {
                    requested = await stopCallback();
                }
                catch (Exception e)
                {
                    Logger.Warn(e, $"Stop command of service {serviceName} failed");
                }
            }

            if (!requested && !StopServiceByName(serviceName))
            {
                return false;
            }

            return await Task.Run(() => WaitServiceStopped(serviceName, timeoutMs));
        }

        /// <summary>A service that can no longer be queried (removed) counts as stopped.</summary>
        public static bool WaitServiceStopped(string serviceName, int timeoutMs)
        {
            return WaitForStatus(serviceName, ServiceControllerStatus.Stopped, timeoutMs);
        }

        public static bool WaitServiceRunning(string serviceName, int timeoutMs)
        {
            return WaitForStatus(serviceName, ServiceControllerStatus.Running, timeoutMs);
        }

        private static bool WaitForStatus(string serviceName, ServiceControllerStatus status, int timeoutMs)
        {
            try
            {
                using var controller = new ServiceController(serviceName);
                return ServiceControllerExtensions.WaitForStatus(controller, status, TimeSpan.FromMilliseconds(timeoutMs));
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"Cannot wait for service {serviceName} to reach {status}");
                return false;
            }
        }

        /// <summary>
        /// Polls until the service is in one of the states; false on timeout or when the service
        /// cannot be queried.
        /// </summary>
        public static bool WaitServiceStateEx(string serviceName, IEnumerable<ServiceState> states, int timeoutMs)
        {
            var wanted = states.ToList();
            try
            {
                using var controller = new ServiceController(serviceName);
                var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (true)
                {
                    controller.Refresh();
                    if (wanted.Contains((ServiceState)(int)controller.Status))
                    {
                        return true;
                    }
                    if (DateTime.UtcNow >= deadline)
                    {
                        return false;
                    }
                    Thread.Sleep(PollIntervalMs);
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"Cannot wait for service {serviceName} to reach {string.Join(", ", wanted)}");
                return false;
            }
        }

        public static bool CheckServiceState(string serviceName, ServiceState state)
        {
            return GetServiceState(serviceName) == state;
        }

        /// <summary>The current state, or 0 when the service cannot be queried.</summary>
        public static ServiceState GetServiceState(string serviceName)
        {
            try
            {
                using var controller = new ServiceController(serviceName);
                return (ServiceState)(int)controller.Status;
            }
            catch (Exception e)
            {
                Logger.Debug(e, $"Cannot query the state of service {serviceName}");
                return default;
            }
        }

        public static ServiceStartType? GetServiceStartType(string serviceName)
        {
            try
            {
                using var controller = new ServiceController(serviceName);
                return (ServiceStartType)(uint)controller.StartType;
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"Cannot read the start type of service {serviceName}");
                return null;
            }
        }

        /// <summary>
        /// ChangeServiceConfig: the three values are set, and each string left null keeps its
        /// current setting.
        /// </summary>
        public static bool SetServiceConfig(string serviceName, ServiceType serviceType, ServiceStartType startType,
            ServiceError errorControl, string binaryPath, string loadOrderGroup, string dependencies,
            string serviceStartName, string password, string displayName)
        {
            try
            {
                return WithService(serviceName, SERVICE_CHANGE_CONFIG, service =>
                {
                    if (!ChangeServiceConfig(service, (uint)serviceType, (uint)startType, (uint)errorControl, binaryPath,
                            loadOrderGroup, IntPtr.Zero, dependencies, serviceStartName, password, displayName))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    return true;
                });
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Cannot change the configuration of service {serviceName}");
                return false;
            }
        }

        /// <summary>
        /// Recovery actions: restart the service after 10 s, 30 s and 60 s; the failure count
        /// resets after the given period without failure.
        /// </summary>
        public static bool SetServiceRecoveryConfiguration(string serviceName, uint resetPeriodSeconds)
        {
            return SetFailureActions(serviceName, resetPeriodSeconds, new[]
            {
                new SC_ACTION { Type = SC_ACTION_TYPE.Restart, Delay = 10000 },
                new SC_ACTION { Type = SC_ACTION_TYPE.Restart, Delay = 30000 },
                new SC_ACTION { Type = SC_ACTION_TYPE.Restart, Delay = 60000 },
            });
        }

        /// <summary>Removes the recovery actions, so a stopping service is not restarted.</summary>
        public static bool RemoveServiceRecoveryConfiguration(string serviceName, uint resetPeriodSeconds)
        {
            return SetFailureActions(serviceName, resetPeriodSeconds, Array.Empty<SC_ACTION>());
        }

        /// <summary>Adds an entry to the service's access list that lets everyone use the rights.</summary>
        public static bool AllowServiceRightsForEveryone(string serviceName, ServiceAccessRights rights)
        {
            try
            {
                EditDacl(serviceName, acl =>
                {
                    bool present = acl.OfType<CommonAce>().Any(ace => ace.AceQualifier == AceQualifier.AccessAllowed
                        && ace.SecurityIdentifier == Everyone && (ace.AccessMask & (int)rights) == (int)rights);
                    if (!present)
                    {
                        acl.InsertAce(acl.Count, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, (int)rights, Everyone, false, null));
                    }
                    return !present;
                });
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Cannot grant {rights} on service {serviceName} to everyone");
                return false;
            }
        }

        /// <summary>Puts an entry that denies deletion to everyone first in the service's access list.</summary>
        public static ServiceDaclEditResult DenyServiceDeletion(string serviceName)
        {
            return EditDeletion(serviceName, deny: true);
        }

        /// <summary>Removes the entries that deny deletion of the service.</summary>
        public static ServiceDaclEditResult AllowServiceDeletion(string serviceName)
        {
            return EditDeletion(serviceName, deny: false);
        }

        /// <summary>
        /// True when the service was deleted while still open or running: the service control
        /// manager has set DeleteFlag on its key and removes it at the next reboot.
        /// </summary>
        public static bool IsMarkedForDeletion(string serviceName)
        {
            try
            {
                return RegistryManager.GetValue(@"SYSTEM\CurrentControlSet\Services\" + serviceName, "DeleteFlag") is int flag && flag == 1;
            }
            catch (Exception e)
            {
                Logger.Debug(e, $"Cannot read DeleteFlag of service {serviceName}");
                return false;
            }
        }

        /// <summary>
        /// Copies the driver file into place and registers it as a kernel driver service that
        /// starts with the system, unless the service is already registered. Throws on failure.
        /// </summary>
        public static void InstallKernelDriver(string installedFilePath, string sourceFilePath, string serviceName)
        {
            File.Copy(sourceFilePath, installedFilePath, true);
            Logger.Info($"Driver {sourceFilePath} copied to {installedFilePath}");
            if (QueryServiceExists(serviceName) == true)
            {
                return;
            }
            if (!CreateService(serviceName, installedFilePath, ServiceType.KernelDriver, ServiceStartType.SystemStart, ServiceError.Normal, serviceName))
            {
                throw new InvalidOperationException("Cannot register the kernel driver service " + serviceName);
            }
        }

        private static ServiceDaclEditResult EditDeletion(string serviceName, bool deny)
        {
            try
            {
                bool changed = EditDacl(serviceName, acl =>
                {
                    var denyAces = acl.OfType<CommonAce>().Where(ace => ace.AceQualifier == AceQualifier.AccessDenied
                        && ace.SecurityIdentifier == Everyone && (ace.AccessMask & (int)DELETE) != 0).ToList();
                    if (deny)
                    {
                        if (denyAces.Count > 0)
                        {
                            return false;
                        }
                        acl.InsertAce(0, new CommonAce(AceFlags.None, AceQualifier.AccessDenied, (int)DELETE, Everyone, false, null));
                        return true;
                    }

                    for (int i = acl.Count - 1; i >= 0; i--)
                    {
                        if (denyAces.Contains(acl[i]))
                        {
                            acl.RemoveAce(i);
                        }
                    }
                    return denyAces.Count > 0;
                });
                Logger.Info($"{(deny ? "Deny" : "Allow")} deletion of service {serviceName}: {(changed ? "applied" : "already as requested")}");
                return changed ? ServiceDaclEditResult.Applied : ServiceDaclEditResult.AlreadyAsRequested;
            }
            catch (Win32Exception e) when (e.NativeErrorCode == ERROR_SERVICE_DOES_NOT_EXIST)
            {
                return ServiceDaclEditResult.ServiceMissing;
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Cannot edit the access list of service {serviceName}");
                return ServiceDaclEditResult.Failed;
            }
        }

        /// <summary>
        /// Reads the service's access list, lets the edit change it, and writes it back when the
        /// edit reports a change. Returns that report.
        /// </summary>
        private static bool EditDacl(string serviceName, Func<RawAcl, bool> edit)
        {
            return WithService(serviceName, READ_CONTROL | WRITE_DAC, service =>
            {
                QueryServiceObjectSecurity(service, DACL_SECURITY_INFORMATION, null, 0, out int needed);
                var buffer = new byte[needed];
                if (!QueryServiceObjectSecurity(service, DACL_SECURITY_INFORMATION, buffer, buffer.Length, out needed))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                var descriptor = new RawSecurityDescriptor(buffer, 0);
                descriptor.DiscretionaryAcl ??= new RawAcl(GenericAcl.AclRevision, 1);
                if (!edit(descriptor.DiscretionaryAcl))
                {
                    return false;
                }

                var updated = new byte[descriptor.BinaryLength];
                descriptor.GetBinaryForm(updated, 0);
                if (!SetServiceObjectSecurity(service, DACL_SECURITY_INFORMATION, updated))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return true;
            });
        }

        private static bool SetFailureActions(string serviceName, uint resetPeriodSeconds, SC_ACTION[] actions)
        {
            int size = Marshal.SizeOf<SC_ACTION>();
            // A zero-length action list still needs a pointer: a null one leaves the actions as
            // they were.
            IntPtr buffer = Marshal.AllocHGlobal(size * Math.Max(actions.Length, 1));
            try
            {
                for (int i = 0; i < actions.Length; i++)
                {
                    Marshal.StructureToPtr(actions[i], buffer + i * size, false);
                }

                var info = new SERVICE_FAILURE_ACTIONS
                {
                    dwResetPeriod = resetPeriodSeconds,
                    cActions = (uint)actions.Length,
                    lpsaActions = buffer,
                };
                return WithService(serviceName, SERVICE_CHANGE_CONFIG | SERVICE_START_ACCESS, service =>
                {
                    if (!ChangeServiceConfig2(service, SERVICE_CONFIG_FAILURE_ACTIONS, ref info))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    Logger.Info($"Service {serviceName}: {actions.Length} recovery actions, reset after {resetPeriodSeconds} s");
                    return true;
                });
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Cannot set the recovery actions of service {serviceName}");
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static QUERY_SERVICE_CONFIG QueryConfig(IntPtr service)
        {
            QueryServiceConfig(service, IntPtr.Zero, 0, out int needed);
            IntPtr buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!QueryServiceConfig(service, buffer, needed, out needed))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return Marshal.PtrToStructure<QUERY_SERVICE_CONFIG>(buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static T WithService<T>(string serviceName, uint access, Func<IntPtr, T> action)
        {
            IntPtr manager = OpenManager(SC_MANAGER_CONNECT);
            IntPtr service = IntPtr.Zero;
            try
            {
                service = OpenService(manager, serviceName, access);
                if (service == IntPtr.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return action(service);
            }
            finally
            {
                Close(service);
                Close(manager);
            }
        }

        private static IntPtr OpenManager(uint access)
        {
            IntPtr manager = OpenSCManager(null, null, access);
            if (manager == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return manager;
        }

        private static void Close(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
            {
                CloseServiceHandle(handle);
            }
        }
    }
}
