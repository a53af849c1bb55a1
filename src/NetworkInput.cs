/*
 * Holds one set of network probe readings: adapter count, DNS outcome, and nullable timings and
 * HTTPS results.
 */
namespace PcMaintenance
{
    internal sealed class NetworkInput
    {
        internal int ActiveAdapters;
        internal bool DnsResolved;
        internal double? DnsMilliseconds;
        internal double? TcpConnectMilliseconds;
        internal bool? HttpsReachable;
        internal int? HttpsStatus;
        internal double? HttpsMilliseconds;
    }
}
