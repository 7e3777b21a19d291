/*
 * Builds a wake-on-LAN magic packet for a MAC address and sends it over UDP from the default-route
 * adapter to several broadcast targets. Send sleeps between three rounds and logs every outcome
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// Wakes another machine on the local network for the technician. The argument is
// "mac" or "mac|broadcast address".
internal static class WakeOnLan
{
    public static void Send(string arg)
    {
        try
        {
            string[] parts = arg.Split('|');
            // Non-hex characters are dropped, so "AA:BB:CC:DD:EE:FF" and "aa-bb-cc-dd-ee-ff" both
            // reduce to the same 12 digits.
            string hex = new string(parts[0].Where(Uri.IsHexDigit).ToArray());
            if (hex.Length != 12)
            {
                Log.Write("wake-on-LAN: the address was not a MAC address");
                return;
            }
            byte[] mac = Convert.FromHexString(hex);

            // The magic packet: six 0xFF bytes, then the MAC sixteen times.
            byte[] packet = new byte[102];
            for (int i = 0; i < 6; i++) packet[i] = 255;
            // Copy i lands at offset 6 + 6i, so the last copy starts at 96 and ends exactly at
            // byte 102.
            for (int i = 0; i < 16; i++) mac.CopyTo(packet, 6 + i * 6);

            var nic = SysInfo.Nic();
            var targets = new List<IPAddress> { IPAddress.Broadcast };
            if (nic.Broadcast != null) targets.Add(nic.Broadcast);
            if (parts.Length > 1 && IPAddress.TryParse(parts[1], out IPAddress? extra)
                && extra.AddressFamily == AddressFamily.InterNetwork)
                targets.Add(extra);

            // Binding to the adapter's address sends from that interface. Without one, any local
            // address and a port chosen by the system are used.
            using (var udp = new UdpClient(new IPEndPoint(nic.Address ?? IPAddress.Any, 0)) { EnableBroadcast = true })
            {
                // Each of three rounds, 250 ms apart, sends to ports 9 and 7 of every distinct
                // target. Two targets therefore give twelve packets in all.
                for (int round = 0; round < 3; round++)
                {
                    foreach (IPAddress target in targets.Distinct())
                        foreach (int port in new[] { 9, 7 })
                            udp.Send(packet, packet.Length, new IPEndPoint(target, port));
                    Thread.Sleep(250);
                }
                // The logged MAC is regrouped as six dash-separated pairs, for example
                // "AA-BB-CC-DD-EE-FF".
                Log.Write("wake-on-LAN: sent the wake-up signal for "
                    + string.Join("-", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)))
                    + " to " + string.Join(", ", targets.Distinct()));
            }
        }
        catch (Exception ex)
        {
            Log.Write("wake-on-LAN: " + ex.Message);
        }
    }
}
