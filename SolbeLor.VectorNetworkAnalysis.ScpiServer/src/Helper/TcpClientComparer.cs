using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;

/// <summary>
/// Orders clients by the socket handle read when a client is first compared (kept after it is
/// disposed), then by a per-client sequence number, so distinct clients never compare equal.
/// </summary>
internal class TcpClientComparer : IComparer<TcpClient>
{
    private static readonly ConditionalWeakTable<TcpClient, Tuple<nint, long>> Keys = new();
    private static long _nextId;
    public int Compare(TcpClient x, TcpClient y)
    {
        if (x == y)
            return 0;

        var xHash = KeyOf(x);
        var yHash = KeyOf(y);

        if (xHash.Item1 != yHash.Item1)
        {
            return xHash.Item1.CompareTo(yHash.Item1);
        }

        // Equal handles are ordered by a per-client sequence number.
        return xHash.Item2.CompareTo(yHash.Item2);
    }

    private Tuple<nint, long> KeyOf(TcpClient client)
    {
        if (client is null)
            return Tuple.Create((nint)0, 0L);

        return Keys.GetValue(client, c => Tuple.Create(ToCompareable(c), Interlocked.Increment(ref _nextId)));
    }

    private nint ToCompareable(TcpClient client)
    {
        nint removedHash = 0;

        try
        {
            if (client is not null && client.Client is not null)
                removedHash = client.Client.Handle;
        }
        catch (ObjectDisposedException)
        {
            removedHash = 0;
        }

        return removedHash;
    }
}
