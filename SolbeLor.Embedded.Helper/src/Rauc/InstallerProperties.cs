using System.Collections.Generic;

using Tmds.DBus;

namespace SolbeLor.Embedded.Helper.Rauc
{
    /// <summary>
    /// Tmds.DBus maps the D-Bus property dictionary to these fields by name (it fills fields, not
    /// properties), so the names must match the remote keys.
    /// </summary>
    [Dictionary]
    public class InstallerProperties
    {
        public string Operation;
        public string LastError;
        /// <summary>
        /// Field order is kept as received: an int, a string, then an int.
        /// </summary>
        public (int, string, int) Progress;
        public string Compatible;
        public string Variant;
        public string BootSlot;
    }
}
