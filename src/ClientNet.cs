using System.Net.NetworkInformation;
using System.Text.Json;

namespace DorroBex;

/// <summary>The client's own network, as the session page reads it from window.__wspClientNet.</summary>
public static class ClientNet
{
    /// <summary>
    /// {"kind","mbps"} of the active interface: "wifi", "ethernet" or "other", and its link speed
    /// in Mbps (0 when unknown); "none" when no interface is up.
    /// </summary>
    public static string Json()
    {
        // The interface that carries traffic is up, not loopback or a tunnel, and preferably
        // has a default gateway.
        var nic = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .OrderByDescending(n => n.GetIPProperties().GatewayAddresses.Count > 0)
            .FirstOrDefault();
        var kind = nic?.NetworkInterfaceType switch
        {
            null => "none",
            NetworkInterfaceType.Wireless80211 => "wifi",
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT
                or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Ethernet3Megabit => "ethernet",
            _ => "other",
        };
        // Speed is in bits per second, and -1 where the platform does not know it.
        var mbps = nic != null && nic.Speed > 0 ? nic.Speed / 1_000_000 : 0;
        return JsonSerializer.Serialize(new { kind, mbps });
    }
}
