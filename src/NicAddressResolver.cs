/*
 * Lists the machine's non-loopback network interfaces by name for selection, and maps a chosen
 * name back to its first IPv4 address. Each call enumerates the interfaces again, and the two
 * methods share no state.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace HikariDenwaFaxTester;

public static class NicAddressResolver
{
    /// <summary>
    /// Sorting uses the default culture-aware string comparison, not ordinal.
    /// </summary>
    public static IReadOnlyList<string> GetSelectableNicNames()
    {
        // GetAllNetworkInterfaces() は上下状態を問わず全リンクを列挙するため、loopback 以外は全て返す
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(nic => nic.Name)
            // 名前が「-0000」で終わるリンクは除外
            .Where(name => !name.EndsWith("-0000", StringComparison.Ordinal))
            .OrderBy(name => name)
            .ToList();
    }

    /// <summary>
    /// None of the selection filters apply here, so any exact, case-sensitive name resolves; null
    /// means no such interface or no IPv4 unicast address.
    /// </summary>
    public static IPAddress? ResolveIPv4Address(string nicName)
    {
        var nic = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.Name == nicName);
        if (nic is null)
            return null;

        return nic.GetIPProperties().UnicastAddresses
            .Select(u => u.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
    }
}
