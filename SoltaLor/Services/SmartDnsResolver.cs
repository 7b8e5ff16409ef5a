using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DnsClient;

namespace SoltaLor.Services;

/// <summary>
/// Resolves host names for the launcher's connections. An IP literal is returned as it is. Names
/// go to the system resolver first, so the hosts file and local names (a proxy host, localhost)
/// keep working; when it fails or finds nothing, the configured name servers are asked directly.
/// </summary>
public sealed class SmartDnsResolver
{
    public static SmartDnsResolver Shared { get; } = new();

    private readonly Lazy<LookupClient> _lookupClient = new(() => new LookupClient(new LookupClientOptions
    {
        UseCache = true,
        Timeout = TimeSpan.FromSeconds(5),
        Retries = 1
    }));

    public async Task<IPAddress[]> ResolveWithFallback(string host, CancellationToken cancellationToken = default)
    {
        if (IPAddress.TryParse(host, out var literal))
        {
            return new[] { literal };
        }

        Exception? systemError = null;
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
            if (addresses.Length > 0)
            {
                return addresses;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            systemError = ex;
        }

        Console.WriteLine($"[SmartDns] System resolver found nothing for {host} ({systemError?.Message ?? "no addresses"}); asking the name servers directly");

        var results = new List<IPAddress>();
        foreach (var queryType in new[] { QueryType.AAAA, QueryType.A })
        {
            try
            {
                var response = await _lookupClient.Value.QueryAsync(host, queryType, QueryClass.IN, cancellationToken).ConfigureAwait(false);
                results.AddRange(response.Answers.AddressRecords().Select(record => record.Address));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Console.WriteLine($"[SmartDns] {queryType} lookup for {host} failed: {ex.Message}");
            }
        }

        if (results.Count == 0)
        {
            throw new SocketException((int)SocketError.HostNotFound);
        }

        return results.Distinct().ToArray();
    }
}
