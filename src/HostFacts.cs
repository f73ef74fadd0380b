using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace ModernPlayer;

/// <summary>
/// What the device already knows about itself.
///
/// The page can only guess the OS and hardware from the user agent.
/// From the native side we read the machine directly: the registry for
/// the OS build and BIOS strings, the adapters for the network path.
/// </summary>
internal static class HostFacts
{
    /// <summary>
    /// Indices 0 and 1 are SM_CXSCREEN and SM_CYSCREEN, the primary screen's width and height in
    /// pixels.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>Everything the page could not reliably detect itself.</summary>
    public static Dictionary<string, object?> Read()
    {
        // Registry reads, no shell spawned.
        string build    = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");
        string display  = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");
        // A missing or non-numeric build becomes 0. That reads as Windows 10 and drops the
        // "(build)" part of "system".
        int    buildNum = int.TryParse(build, out var b) ? b : 0;

        // Build 22000 is the first Windows 11 build.
        string os = buildNum >= 22_000 ? "Windows 11" : "Windows 10";

        // Network never throws; failures come back as "other" with no address.
        var (network, address, dns) = Network();

        string zone = "";
        try
        {
            // If the conversion fails, short-circuiting assigns the raw local id to iana, and it
            // is accepted when it is already an IANA name.
            if (TimeZoneConverter.TZConvert.TryWindowsToIana(TimeZoneInfo.Local.Id, out var iana)
                || TimeZoneConverter.TZConvert.KnownIanaTimeZoneNames.Contains(iana = TimeZoneInfo.Local.Id))
                zone = iana;
        }
        catch { /* zone stays empty */ }

        // Registry failures give "" rather than a missing entry. For example, "system" reads like
        // "Windows 11 23H2 (22631)", with empty parts dropped.
        return new Dictionary<string, object?>
        {
            ["stable"] = Reg(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid"),
            ["maker"]  = Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer"),
            ["model"]  = Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"),
            ["system"] = string.Join(" ", new[] { os, display, buildNum > 0 ? $"({buildNum})" : "" }
                                       .Where(x => x.Length > 0)),
            ["arch"]   = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
                           .ToString().ToLowerInvariant(),
            ["screen"] = $"{GetSystemMetrics(0)} × {GetSystemMetrics(1)}",
            ["network"] = network,
            ["address"] = address,
            ["dns"]     = dns,
            ["zone"]    = zone,
        };
    }

    private static string Reg(string path, string name)
    {
        try
        {
            // The 64-bit view is read even from a 32-bit process, so values are not redirected
            // under WOW6432Node.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                    RegistryView.Registry64)
                                       .OpenSubKey(path);
            // A missing key or value yields "", never null.
            return key?.GetValue(name)?.ToString()?.Trim() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// The first interface that is up and has an IPv4 gateway, with its
    /// kind, IPv4 address and up to three IPv4 DNS servers.
    /// </summary>
    private static (string network, string? address, string[] dns) Network()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                var ip = nic.GetIPProperties();
                bool hasGateway = ip.GatewayAddresses.Any(g =>
                    g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    && !g.Address.Equals(IPAddress.Any));
                if (!hasGateway) continue;

                // This matches every Ethernet variant by name, such as GigabitEthernet or
                // FastEthernetT.
                string kind = nic.NetworkInterfaceType switch
                {
                    NetworkInterfaceType.Wireless80211 => "wifi",
                    var k when k.ToString().Contains("Ethernet") => "ethernet",
                    _ => "other",
                };

                // The address is null when the adapter has only IPv6 addresses.
                string? address = ip.UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily
                                         == System.Net.Sockets.AddressFamily.InterNetwork)
                    ?.Address.ToString();

                // Distinct runs before Take, so a repeated server does not use up one of the three
                // slots.
                var dns = ip.DnsAddresses
                    .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(a => a.ToString()).Distinct().Take(3).ToArray();

                return (kind, address, dns);
            }
            // "none" appears only when Windows reports no network at all.
            return (NetworkInterface.GetIsNetworkAvailable() ? "other" : "none", null, Array.Empty<string>());
        }
        catch
        {
            return ("other", null, Array.Empty<string>());
        }
    }

}
