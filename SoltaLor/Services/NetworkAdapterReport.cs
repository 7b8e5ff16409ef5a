/*
 * Builds a plain-text report of the machine's network adapters, leaving out loopback and listing
 * adapters that are up ahead of the rest. Each adapter gets a title line followed by type, speed,
 * MAC, addresses, gateways, DNS data, DHCP and MTU where available. If reading those details fails
 * with a network-information, platform or socket error, one line with the message takes the place
 * of the remaining details for that adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace SoltaLor.Services;

internal static class NetworkAdapterReport
{
    public static string Build()
    {
        return Build(NetworkInterface.GetAllNetworkInterfaces());
    }

    /// <summary>
    /// Takes the adapters as a parameter so a report can be built from any set of them.
    /// OrderByDescending on a bool puts true first and is a stable sort, so up adapters keep their
    /// original relative order.
    /// </summary>
    internal static string Build(IEnumerable<NetworkInterface> adapters)
    {
        var report = new StringBuilder();
        report.AppendLine("Network adapters:");

        foreach (var adapter in adapters
                     .Where(adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                     .OrderByDescending(adapter => adapter.OperationalStatus == OperationalStatus.Up))
        {
            // A blank line before each adapter separates the blocks.
            report.AppendLine();
            AppendAdapter(report, adapter);
        }

        return report.ToString();
    }

    private static void AppendAdapter(StringBuilder report, NetworkInterface adapter)
    {
        report.AppendLine($"{adapter.Name} [{adapter.OperationalStatus}] - {adapter.Description}");
        try
        {
            report.AppendLine($"  Type: {adapter.NetworkInterfaceType}, Speed: {FormatSpeed(adapter.Speed)}, MAC: {FormatMac(adapter.GetPhysicalAddress())}");
            IPInterfaceProperties properties = adapter.GetIPProperties();
            // AppendList skips an empty section, so an adapter without gateways gets no Gateways
            // line.
            AppendList(report, "Addresses", properties.UnicastAddresses.Select(address => $"{address.Address}/{address.PrefixLength}"));
            AppendList(report, "Gateways", properties.GatewayAddresses.Select(gateway => gateway.Address.ToString()));
            AppendList(report, "DNS servers", properties.DnsAddresses.Select(dns => dns.ToString()));
            if (!string.IsNullOrWhiteSpace(properties.DnsSuffix))
            {
                report.AppendLine($"  DNS suffix: {properties.DnsSuffix}");
            }

            if (adapter.Supports(NetworkInterfaceComponent.IPv4))
            {
                IPv4InterfaceProperties? ipv4 = properties.GetIPv4Properties();
                if (ipv4 != null)
                {
                    // IsDhcpEnabled is read only on Windows; on other systems the report prints
                    // unknown.
                    string dhcp = OperatingSystem.IsWindows()
                        ? ipv4.IsDhcpEnabled ? "yes" : "no"
                        : "unknown";
                    report.AppendLine($"  DHCP: {dhcp}, MTU: {ipv4.Mtu}");
                }
            }
        }
        catch (Exception exception) when (exception is NetworkInformationException or PlatformNotSupportedException or SocketException)
        {
            // Lines already appended for this adapter stay in the report, and this line replaces
            // whatever had not been written yet.
            report.AppendLine($"  Details unavailable: {exception.Message}");
        }
    }

    private static void AppendList(StringBuilder report, string label, IEnumerable<string> values)
    {
        string value = string.Join(", ", values);
        if (value.Length > 0)
        {
            report.AppendLine($"  {label}: {value}");
        }
    }

    /// <summary>
    /// Uses integer division, so 866700000 bit/s prints as 866 Mbit/s; zero or negative speeds
    /// print as unknown.
    /// </summary>
    private static string FormatSpeed(long bitsPerSecond)
    {
        if (bitsPerSecond <= 0)
        {
            return "unknown";
        }

        return $"{bitsPerSecond / 1_000_000L} Mbit/s";
    }

    private static string FormatMac(PhysicalAddress address)
    {
        byte[] bytes = address.GetAddressBytes();
        if (bytes.Length == 0)
        {
            return "none";
        }

        // Writes the bytes as hex pairs joined by hyphens, for example 00-1A-2B-3C-4D-5E.
        return System.BitConverter.ToString(bytes);
    }
}
