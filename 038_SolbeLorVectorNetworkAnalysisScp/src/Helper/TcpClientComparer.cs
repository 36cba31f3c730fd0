using System.Net.Sockets;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;

/// <summary>
/// Orders clients by socket handle. Distinct clients with equal handles, including disposed ones
/// that map to 0, never compare equal, so duplicates can coexist in sorted collections.
/// </summary>
internal class TcpClientComparer : IComparer<TcpClient>
{
    public int Compare(TcpClient x, TcpClient y)
    {
        if (x == y)
            return 0;

        var xHash = ToCompareable(x);
        var yHash = ToCompareable(y);

        if (xHash != yHash)
        {
            return xHash.CompareTo(yHash);
        }

        // This is not symmetric: Compare(x,y) and Compare(y,x) both return 1.
        return 1;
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
