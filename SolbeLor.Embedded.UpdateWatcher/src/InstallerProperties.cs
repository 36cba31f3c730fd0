/*
 * Holds the installer's D-Bus properties as typed members; the DictionaryAttribute lets Tmds.DBus
 * map them to and from a name-to-value dictionary.
 */
using Tmds.DBus;

namespace SolbeLor.Embedded.UpdateWatcher
{
    [DictionaryAttribute]
    public class InstallerProperties
    {
        public string Operation { get; set; }
        public string LastError { get; set; }
        public (int Percentage, string Message, int NestingDepth) Progress { get; set; }
        public string Compatible { get; set; }
        public string Variant { get; set; }
        public string BootSlot { get; set; }
    }
}
