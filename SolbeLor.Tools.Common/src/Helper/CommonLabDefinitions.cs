using SolbeLor.Tools.Common.Interfaces;

namespace SolbeLor.Tools.Common.Helper
{
    /// <summary>
    /// Holds shared constants for global events: a timeout, a listener cap, an error-count limit
    /// and the identifier for manual cell edits.
    /// </summary>
    public static class CommonLabDefinitions
    {
        public static readonly int GlobalEventTimeout = 500;
        public static readonly int GlobalEventMaxListeners = 1024;
        public static readonly int GlobalEventMaxErrorCount = 3;

        public static readonly string ManualCellEditEventId = "ManualCellEdit";

    }
}
