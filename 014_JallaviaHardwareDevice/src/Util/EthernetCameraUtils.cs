/*
 * Checks the wired network adapter used by a camera and returns warning strings, each shaped
 * "Topic=detail", about settings that can lower frame rate or cause grab timeouts. A caller can
 * pass an IPv4 address packed in a long, an IPAddress, or an adapter id. The first two forms
 * resolve the adapter through FindNicForAddress, which tries an exact address match, then a
 * same-subnet match, then the OS route. The id form checks the MTU on every platform. On Windows
 * only, it also reads the receive-buffer setting and a camera driver binding through PowerShell.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using NLog;

namespace Jallavia.Hardware.Device.Util
{
    public static class EthernetCameraUtils
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// VimbaX and BaslerPylon have the same values as Vimba and Basler, so they compare equal
        /// to them. Vimba has no component id in IsDriverInstalledOnWindows and no case in the
        /// warning switch, so it never adds a driver warning.
        /// </summary>
        public enum Driver { Photonfocus, IDS, Vimba, Basler, None, VimbaX = Vimba, BaslerPylon = Basler }

        /// <summary>
        /// Only the low 32 bits of the value are kept. On little-endian hosts the bytes are
        /// reversed so the most significant byte becomes the first octet: 3232235521 (0xC0A80001)
        /// gives 192.168.0.1. A null input returns null.
        /// </summary>
        private static IPAddress LongToIpAddress(long? ipAddressLong)
        {
            if (!ipAddressLong.HasValue) { return null; }
            byte[] addressAsBytes = BitConverter.GetBytes((uint)ipAddressLong.Value);
            if (BitConverter.IsLittleEndian) { Array.Reverse(addressAsBytes); }
            return new IPAddress(addressAsBytes);
        }
        public static IEnumerable<string> GetEthernetWarnings(long? nicIpAddressAsLong, Driver driverToCheckFor = Driver.None)
        {
            return GetEthernetWarnings(LongToIpAddress(nicIpAddressAsLong), driverToCheckFor);
        }

        public static IEnumerable<string> GetEthernetWarnings(IPAddress targetIp, Driver driverToCheckFor = Driver.None)
        {
            // A null address, or an address with no matching adapter, yields an empty warning list
            // instead of an error.
            if (targetIp == null) { return Array.Empty<string>(); }
            var nic = FindNicForAddress(targetIp);
            return nic == null ? Array.Empty<string>() : GetEthernetWarnings(nic.Id, driverToCheckFor);
        }

        private static NetworkInterface FindNicForAddress(IPAddress targetIp)
        {
            // Only operational Ethernet or Gigabit adapters with a physical address are
            // candidates. Each name and description is checked case-insensitively against the
            // virtual, tunnel and container keywords listed here.
            var filteredNics = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet)
                .Where(nic => !nic.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) &&
                              !nic.Description.Contains("Pseudo", StringComparison.OrdinalIgnoreCase) &&
                              !nic.Description.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase) &&
                              !nic.Description.Contains("Filter", StringComparison.OrdinalIgnoreCase) &&
                              !nic.Description.Contains("TAP", StringComparison.OrdinalIgnoreCase) &&
                              !nic.Description.Contains("Wintun", StringComparison.OrdinalIgnoreCase) &&
                              !nic.Name.Contains("Loopback", StringComparison.OrdinalIgnoreCase) &&
                              !nic.Name.StartsWith("veth", StringComparison.OrdinalIgnoreCase) &&
                              !nic.Name.StartsWith("docker", StringComparison.OrdinalIgnoreCase) &&
                              nic.GetPhysicalAddress().GetAddressBytes().Length > 0) // Skip adapters without a physical address
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .ToArray();

            // First pass: prefer exact IP match
            foreach (var nic in filteredNics)
            {
                // IPAddress.Equals compares the address family and the bytes, so this pass also
                // works for IPv6 targets.
                if (nic.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(targetIp)))
                {
                    return nic;
                }
            }

            // Second pass: prefer NIC on the same IPv4 subnet. Active NICs on the
            // target's subnet win over inactive ones.
            if (targetIp.AddressFamily == AddressFamily.InterNetwork)
            {
                NetworkInterface inactiveFallback = null;
                foreach (var nic in filteredNics)
                {
                    foreach (var u in nic.GetIPProperties().UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork))
                    {
                        if (!IsInSameSubnet(targetIp, u.Address, u.IPv4Mask)) { continue; }
                        if (nic.OperationalStatus == OperationalStatus.Up) { return nic; }
                        inactiveFallback ??= nic;
                    }
                }
                if (inactiveFallback != null) { return inactiveFallback; }
            }

            // Third pass: fall back to OS routing table (catches non-subnet-local targets)
            try
            {
                // Connecting a UDP socket only makes the OS choose a route and a local address, so
                // LocalEndPoint reveals the egress address. If there is no route, the
                // SocketException is caught and the method returns null.
                using var socket = new Socket(targetIp.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                socket.Connect(targetIp, 1); // Port is arbitrary; no packet is actually sent
                if (socket.LocalEndPoint is IPEndPoint endPoint)
                {
                    var egressIp = endPoint.Address;
                    // The egress address is mapped back to a filtered adapter. The result is null
                    // when the adapter the route uses was filtered out.
                    return filteredNics.FirstOrDefault(n => n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(egressIp)));
                }
            }
            catch (SocketException) { }

            return null;
        }

        /// <summary>
        /// Compares the two addresses byte by byte after ANDing each with the mask. Addresses of
        /// different lengths, such as IPv4 against IPv6, return false.
        /// </summary>
        private static bool IsInSameSubnet(IPAddress ip1, IPAddress ip2, IPAddress mask)
        {
            if (mask == null || mask.Equals(IPAddress.Any)) { return false; }
            var b1 = ip1.GetAddressBytes();
            var b2 = ip2.GetAddressBytes();
            var bm = mask.GetAddressBytes();
            if (b1.Length != b2.Length || b1.Length != bm.Length) { return false; }
            for (int i = 0; i < b1.Length; i++)
            {
                if ((b1[i] & bm[i]) != (b2[i] & bm[i])) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Returns the IPv4 MTU of the adapter with this id. An unknown id is logged and the method
        /// returns 1514.
        /// </summary>
        public static int GetMtuForNic(string nicId)
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(nic => nic.Id == nicId);
            if (nic != null)
            {
                return nic.GetIPProperties().GetIPv4Properties().Mtu;
            }
            Logger.Warn("Failed to locate NIC ID: " + nicId);
            return 1514; // Assume not supporting jumbo frames by default
        }

        /// <summary>
        /// The MTU check runs on every platform, and the method returns early on other platforms
        /// before the Windows-only PowerShell checks.
        /// </summary>
        public static IEnumerable<string> GetEthernetWarnings(string nicId, Driver driverToCheckFor = Driver.None)
        {
            var warnings = new List<string>();
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Id == nicId);
            if (nic == null)
            {
                Logger.Warn("Failed to locate NIC ID: " + nicId);
                return Array.Empty<string>();
            }
            // Example: an MTU of 1500 adds "Jumbo Frames=MTU less than 9000 (1500)...".
            if (nic.GetIPProperties().GetIPv4Properties().Mtu < 9000)
            {
                warnings.Add($"Jumbo Frames=MTU less than 9000 ({nic.GetIPProperties().GetIPv4Properties().Mtu}). This can result in lower max frame rate");
            }

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return warnings; // Some stuff not supported on Linux
            }
            string name = nic.Name;
            var receiveBufferSize = GetReceiveBufferSizeOnWindows(name);
            // A value of 0 means the query found nothing or the value did not parse. A value of -1
            // adds no warning. Example: 512 adds the "Less than 1000" warning.
            if (receiveBufferSize == 0)
            {
                warnings.Add("Receive Buffer=Is not set on NIC. Can result in lower max frame rate ");
            }
            else if (receiveBufferSize < 1000 && receiveBufferSize != -1)
            {
                warnings.Add("Receive Buffer=Less than 1000. Can result in lower max frame rate");
            }
            // If value is -1 then it could not be found
            if (driverToCheckFor != Driver.None && !IsDriverInstalledOnWindows(name,driverToCheckFor))
            {
                switch (driverToCheckFor)
                {
                    case Driver.Photonfocus:
                        warnings.Add("Photonfocus Driver=No Photonfocus GigE Vision Filter Driver found on NIC. Can result in grab frame timeouts");
                        break;
                    case Driver.IDS:
                        warnings.Add("IDS Driver=No GEV Transport Layer Driver found on NIC. Can result in grab frame timeouts");
                        break;
                    case Driver.Basler:
                        warnings.Add("Basler Driver=No Basler pylon GigE Vision Driver found on NIC. Can result in grab frame timeouts");
                        break;
                }
            }
            return warnings;
        }

        /// <summary>
        /// Opens a PowerShell runspace whose execution policy is set to Unrestricted. It imports
        /// NetAdapter and reads the receive-buffer advanced property by adapter name. The result is
        /// -1 off Windows, the parsed first RegistryValue entry when one exists, and 0 when there
        /// is no result, no value, or text that is not an integer.
        /// </summary>
        private static int GetReceiveBufferSizeOnWindows(string nicName)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return -1;
            }

            // Use PowerShell Runspace
            var initialSessionState = InitialSessionState.CreateDefault();
            initialSessionState.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Unrestricted;
            using var runspace = RunspaceFactory.CreateRunspace(initialSessionState);
            runspace.Open();
            Collection<PSObject> results;
            using (var ps = PowerShell.Create(runspace))
            {
                ps.AddStatement().AddCommand("Import-Module").AddParameter("Name", "NetAdapter");
                // The leading asterisk is part of the registry keyword name.
                ps.AddStatement().AddCommand("Get-NetAdapterAdvancedProperty").AddParameter("Name", nicName).AddParameter("RegistryKeyword", "*ReceiveBuffers");
                results = ps.Invoke();
            }
            // The results collection is kept after the runspace closes, so it can still be read
            // here.
            runspace.Close();
            if (results is { Count: > 0 })
            {
                var property = results[0].Properties["RegistryValue"]?.Value as string[];
                if (property is { Length: > 0 })
                {
                    return int.TryParse(property[0], out var value) ? value : 0;
                }
            }

            return 0; // Zero if not found
        }

        /// <summary>
        /// Queries Get-NetAdapterBinding for this adapter name and the driver's component id. The
        /// result is true only when a binding comes back and its Enabled property is true, so a
        /// binding that exists but is disabled counts as missing. Driver values not listed map to
        /// "x".
        /// </summary>
        private static bool IsDriverInstalledOnWindows(string nicName, EthernetCameraUtils.Driver driver)
        {
            using var ps = PowerShell.Create();
            var command = ps.AddCommand("Get-NetAdapterBinding").AddParameter("Name", nicName);
            var driverName = driver switch
            {
                Driver.Photonfocus => "PFFilterDriverDev",
                Driver.IDS => "ids_gevcore",
                Driver.Basler => "basler_pylonGEV",
                _ => "x",
            };
            command.AddParameter("ComponentID", driverName);
            var result = ps.Invoke();
            return result.Count > 0 && ((result[0].Properties["Enabled"].Value as bool?) ?? false);
        }
    }
}
