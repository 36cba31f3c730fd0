using System.Collections.Generic;

using Tmds.DBus;

namespace SolbeLor.Embedded.Helper.Rauc
{
    /// <summary>
    /// Tmds.DBus maps these properties from a D-Bus property dictionary by name, so the names must
    /// match the remote keys.
    /// </summary>
    [Dictionary]
    public class InstallerProperties
    {
        public string Operation { get; }
        public string LastError { get; }
        /// <summary>
        /// Field order is kept as received: an int, a string, then an int.
        /// </summary>
        public (int, string, int) Progress { get; }
        public string Compatible { get; }
        public string Variant { get; }
        public string BootSlot { get; }
    }
}
