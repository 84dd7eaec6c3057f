using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using NLog;

namespace Jallavia.Breeze.Api.Util.License
{
    /// <summary>
    /// The ids of this machine that a licence can be bound to: the operating system's machine id
    /// (/etc/machine-id on Linux, MachineGuid on Windows) and the MAC addresses of its network
    /// interfaces. A licence's serials (UAC, UDC, UFC, UMC) are compared with them.
    /// </summary>
    public static class RtUniqueIdManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// True when one of the licence's serials is an id of this machine; a licence without any
        /// serial is not bound to a machine.
        /// </summary>
        public static bool MatchSerial(RtRegInfo regInfo)
        {
            if (regInfo == null) return false;
            if (regInfo.IsUnbound) return true;

            var ids = GetMachineIds();
            return new[] { regInfo.SerialUac, regInfo.SerialUdc, regInfo.SerialUfc, regInfo.SerialUmc }
                .Where(serial => !string.IsNullOrWhiteSpace(serial))
                .Select(Normalize)
                .Any(ids.Contains);
        }

        /// <summary>
        /// This machine's ids, upper case, without separators.
        /// </summary>
        public static HashSet<string> GetMachineIds()
        {
            var ids = new HashSet<string>();
            var machineId = ReadMachineId();
            if (!string.IsNullOrWhiteSpace(machineId)) ids.Add(Normalize(machineId));

            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var mac = nic.GetPhysicalAddress().ToString();
                    if (mac.Length > 0 && mac.Any(c => c != '0')) ids.Add(Normalize(mac));
                }
            }
            catch (NetworkInformationException e)
            {
                Logger.Warn($"Network interfaces not readable: {e.Message}");
            }

            return ids;
        }

        private static string ReadMachineId()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            }

            foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(file)) return File.ReadAllText(file).Trim();
            }

            return null;
        }

        private static string Normalize(string id) =>
            new string(id.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }
}
