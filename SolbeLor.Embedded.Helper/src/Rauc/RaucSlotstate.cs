/*
 * Holds a read-only snapshot of two slots, A and B, each with a version, an installation timestamp
 * and a state, all kept as plain strings. The constructor copies each argument into its get-only
 * property without checking or parsing. Null or malformed values therefore pass through unchanged,
 * and callers must interpret the timestamps themselves.
 */
using Tmds.DBus;

namespace SolbeLor.Embedded.Helper.Rauc
{
    // Slotstate: SlotAversion, SlotBversion, SlotAInstallationTimestamp, SlotBInstallationTimestamp, SlotAstate, SlotBstate
    public class RaucSlotstate
    {
        public RaucSlotstate(string slotAversion, 
            string slotBversion, 
            string slotAInstallationTimestamp, 
            string slotBInstallationTimestamp,
            string slotAstate,
            string slotBstate)
        {
            SlotAversion = slotAversion;
            SlotBversion = slotBversion;
            SlotAInstallationTimestamp = slotAInstallationTimestamp;
            SlotBInstallationTimestamp = slotBInstallationTimestamp;
            SlotAstate = slotAstate;
            SlotBstate = slotBstate;
        }

        public string SlotAversion { get; }
        public string SlotBversion { get; }
        public string SlotAInstallationTimestamp { get; }
        public string SlotBInstallationTimestamp { get; }
        public string SlotAstate { get; }
        public string SlotBstate { get; }
    }
}
