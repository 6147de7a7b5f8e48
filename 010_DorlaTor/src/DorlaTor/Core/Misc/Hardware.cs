/*
 * Builds a per-machine identifier by hashing the processor IDs, or the first matching network
 * adapter's MAC address when no processor reports one, together with the system drive's volume
 * serial number. One shared instance exposes the result as SHA1 and MD5 hex strings. If anything
 * fails, the machine name is used instead.
 */
using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace DorlaTor.Core.Misc
{
    public class Hardware
    {
        private static readonly SHA1 Sha1 = SHA1.Create();

        private static readonly Hardware current = new Hardware();
        private string id;
        private string legacyId;

        private Hardware()
        {
        }

        /// <summary>
        /// Device ID (SHA1)
        /// </summary>
        public string Id
        {
            // Computed on first read and cached. A machine-name fallback from a failed lookup is
            // cached the same way.
            get { return id ?? (id = ComputeHardwareId()); }
        }

        /// <summary>
        /// Legacy ID (Md5)
        /// </summary>
        public string LegacyId
        {
            get { return legacyId ?? (legacyId = ComputeHardwareId(true)); }
        }

        public static Hardware Current
        {
            get { return current; }
        }

        /// <summary>
        /// Build ID from a CPU identifier if existed
        /// If not - build it from a Network hardware identifier.
        /// Both identifiers adding with a Volumen Serial Number, so their can't be the same for the different machines.
        /// </summary>
        private static string ComputeHardwareId(bool legacy = false)
        {
            try
            {
                string processorId;

                var moc = new ManagementObjectSearcher("SELECT * FROM Win32_Processor WHERE ProcessorID!=null").Get();
                if (moc.Count > 0)
                {
                    // Sorting the IDs keeps the result stable on machines with several processors,
                    // for example "ID1|ID2" in the same order on every run.
                    processorId = String.Join("|",
                        moc.OfType<ManagementObject>()
                            .Select(m => new { m, bId = m.GetPropertyValue("processorID").ToString() })
                            .OrderBy(a => a.bId)
                            .Select(a => a.bId).ToArray());
                }
                else
                {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'SelectNetworkAdapter' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                    // Skips adapters whose manufacturer is Microsoft and those whose PNP device ID
                    // begins with ROOT\. The doubled backslashes reach WQL as an escaped
                    // backslash.
                    moc = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE (Manufacturer!='Microsoft' AND NOT PNPDeviceID like 'ROOT\\\\%')").Get();
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'SelectNetworkAdapter' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                    // Only the first matching adapter's MAC address is used. With no adapters, the
                    // ID rests on the volume serial alone.
                    processorId = moc.OfType<ManagementObject>()
                                  .Select(mo => mo.GetPropertyValue("MACAddress").ToString())
                                  .FirstOrDefault() ?? String.Empty;
                }

                var path = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
                // A root such as "C:\" is cut to "C:", the form Win32_LogicalDisk uses for
                // DeviceID.
                path = path.Substring(0, 2);
                ManagementObject disk = new ManagementObject(String.Format("win32_logicaldisk.deviceid=\"{0}\"", path));
                disk.Get();
                var volumeSerial = disk["VolumeSerialNumber"].ToString();

                processorId = processorId + "|" + volumeSerial;

                return legacy ? GetMd5Sum(processorId) : GetSha1Sum(processorId);
            }
            catch (Exception)
            {
                // Any exception from the WMI queries or the steps above returns the plain machine
                // name instead of a hex hash.
                return Environment.MachineName;
            }
        }

        private static string GetMd5Sum(string str)
        {
            using var md5 = MD5.Create();
            // Convert the input string to a byte array and compute the hash.
            var data = md5.ComputeHash(Encoding.ASCII.GetBytes(str));
            var value = string.Empty;
            foreach (byte t in data)
            {
                // Each byte becomes two uppercase hex digits, so MD5's 16 bytes give 32
                // characters.
                value += t.ToString("X2");
            }
            return value;
        }

        private static string GetSha1Sum(string str)
        {
            var data = Sha1.ComputeHash(Encoding.ASCII.GetBytes(str));
            var value = string.Empty;
            foreach (byte t in data)
            {
                // SHA1's 20 bytes give 40 characters. The shared static SHA1 instance is reused on
                // every call.
                value += t.ToString("X2");
            }
            return value;
        }
    }
}
