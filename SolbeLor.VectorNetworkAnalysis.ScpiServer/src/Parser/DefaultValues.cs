namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser
{
    /// <summary>
    /// Keys of the receiver bandwidth and termination dictionaries: the bandwidths in millihertz
    /// (as the ReceiverBandwidth values count them) and the input impedances in ohm.
    /// </summary>
    public static class DefaultValues
    {
        public const int BW1000 = 1_000;
        public const int BW3000 = 3_000;
        public const int BW10000 = 10_000;
        public const int BW30000 = 30_000;
        public const int BW100000 = 100_000;
        public const int BW300000 = 300_000;
        public const int BW1000000 = 1_000_000;
        public const int BW3000000 = 3_000_000;
        public const int BW5000000 = 5_000_000;

        public const int Terminiation50 = 50;
        public const int Terminiation1M = 1_000_000;
    }
}
