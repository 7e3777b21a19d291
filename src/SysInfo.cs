/*
 * Gathers what the server is told about this machine: agent version, input idle time, a readable
 * Windows version, a LAN address, and the default-route adapter's MAC and broadcast address. Hello
 * bundles all of these with the user name into a JSON object tagged "hello", while Info carries
 * only the idle time, tagged "info". Each lookup falls back to a placeholder when it fails: -1, an
 * empty string, null or Environment.OSVersion.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

// What the streamer reports about this machine to the server.
internal static class SysInfo
{
    /// <summary>
    /// GetLastInputInfo fills dwTime with the tick count, in milliseconds since boot, of the last
    /// keyboard or mouse input in the calling session.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO p);

    /// <summary>
    /// ToString(3) gives major.minor.build; the literal is used only when the assembly carries no
    /// version.
    /// </summary>
    public static string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.4.16";

    public static int IdleSeconds()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info)) return -1;
        // Both counters are millisecond tick counts that wrap, and the subtraction done as uint
        // stays correct across a wrap. Example: now 5000, last input 2000, giving 3000 ms and so 3
        // seconds.
        return (int)((uint)(Environment.TickCount - (int)info.dwTime) / 1000u);
    }

    public static string OsLong()
    {
        try
        {
            using (RegistryKey? k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
            {
                string product = k?.GetValue("ProductName") as string ?? "Windows";
                // DisplayVersion is tried first, then ReleaseId; if both are missing the release
                // is empty.
                string release = k?.GetValue("DisplayVersion") as string ?? k?.GetValue("ReleaseId") as string ?? "";
                string build = k?.GetValue("CurrentBuild") as string ?? "";
                object? ubr = k?.GetValue("UBR");
                // Windows 11 still calls itself Windows 10 in ProductName.
                if (int.TryParse(build, out int b) && b >= 22000)
                    product = product.Replace("Windows 10", "Windows 11");
                // Example: "Windows 10 Pro", build "22631", UBR 3880 and release "23H2" give
                // "Windows 11 Pro 64-bit 23H2 (10.0.22631.3880)". The Replace removes the double
                // space left when the release is empty.
                return $"{product} {(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")} {release} (10.0.{build}.{ubr})".Replace("  ", " ");
            }
        }
        catch
        {
            // Any exception while reading the registry returns the runtime's own OS version string
            // instead.
            return Environment.OSVersion.ToString();
        }
    }

    public static string Lan()
    {
        try
        {
            // The first up, non-loopback adapter with a real IPv4 gateway wins, and its first IPv4
            // address is returned. The result is empty when no adapter qualifies.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                IPInterfaceProperties props = nic.GetIPProperties();
                if (!props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
                    continue;
                UnicastIPAddressInformation? addr = props.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                if (addr != null) return addr.Address.ToString();
            }
        }
        catch
        {
        }
        return "";
    }

    // The adapter that carries the default route: its MAC, its IPv4 address and the
    // subnet's broadcast address.
    public static (string Mac, IPAddress? Address, IPAddress? Broadcast) Nic()
    {
        try
        {
            // Nic applies the same rules as Lan, but also skips tunnel adapters and adapters
            // without a usable MAC.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
            {
                IPInterfaceProperties props = nic.GetIPProperties();
                if (!props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
                    continue;
                UnicastIPAddressInformation? addr = props.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                if (addr == null) continue;
                string mac = nic.GetPhysicalAddress().ToString();
                // PhysicalAddress.ToString gives 12 hex digits with no separators, so empty or
                // all-zero addresses are skipped here.
                if (mac.Length != 12 || mac == "000000000000") continue;
                IPAddress? broadcast = null;
                try
                {
                    byte[] ip = addr.Address.GetAddressBytes();
                    byte[] mask = addr.IPv4Mask.GetAddressBytes();
                    broadcast = new IPAddress(Enumerable.Range(0, 4).Select(i => (byte)(ip[i] | ~mask[i])).ToArray());
                }
                catch
                {
                }
                // If the mask could not be read, broadcast stays null but the MAC and address are
                // still returned.
                return (mac, addr.Address, broadcast);
            }
        }
        catch
        {
        }
        return ("", null, null);
    }

    public static string Hello()
    {
        var nic = Nic();
        string user;
        if (!Role.IsAgent)
            user = Environment.UserDomainName + "\\" + Environment.UserName;
        else
        {
            string? signedIn = UserCtx.UserName();
            user = !string.IsNullOrEmpty(signedIn) ? signedIn : "(nobody signed in)";
        }
        // The anonymous property names become the JSON keys as written, so the local user becomes
        // "user".
        return JsonSerializer.Serialize(new
        {
            t = "hello",
            ver = Version,
            mac = nic.Mac,
            bc = nic.Broadcast?.ToString() ?? "",
            os = OsLong(),
            lan = Lan(),
            user,
            idle = IdleSeconds(),
        });
    }

    public static string Info() => JsonSerializer.Serialize(new { t = "info", idle = IdleSeconds() });

    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }
}
