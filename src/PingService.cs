using System.Net.Sockets;

namespace TalroVan;

/// <summary>
/// RTT через TCP-connect (в отличие от ICMP — работает и в облачной среде).
/// Замер = время установления TCP-соединения с хостом узла, что и требуется:
/// фильтруем недоступные серверы и сортируем по отклику.
/// </summary>
public static class PingService
{
    /// <summary>
    /// A node that takes longer than this to accept a TCP connection is treated as unreachable.
    /// </summary>
    const int TimeoutMs = 2500;

    public static async Task MeasureAllAsync(IEnumerable<VlessNode> nodes)
    {
        // All nodes are probed concurrently, so the total wait is about one timeout, not the sum
        // of them.
        await Task.WhenAll(nodes.Select(MeasureOneAsync));
    }

    static async Task MeasureOneAsync(VlessNode node)
    {
        using var client = new TcpClient();
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            using var cts = new CancellationTokenSource(TimeoutMs);
            // net48's ConnectAsync takes no token, so the timeout closes the client instead, which
            // fails the pending connect.
            using (cts.Token.Register(client.Close)) await client.ConnectAsync(node.Host, node.Port);
            sw.Stop();
            // Only the connect itself is timed, so the value includes DNS resolution of the host.
            node.PingMs = (int)sw.ElapsedMilliseconds;
        }
        catch
        {
            // Any failure, including cancellation on timeout, leaves the node with no ping rather
            // than a stale value.
            node.PingMs = null; // недоступен / таймаут
        }
    }
}
