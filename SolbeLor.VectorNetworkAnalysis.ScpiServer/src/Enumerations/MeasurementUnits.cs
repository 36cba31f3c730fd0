/*
 * Unit flags in which each unit is its own bit, so Volt | Ohm is 0x0C and None is zero.
 */
using System;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations
{
    [Flags]
    public enum MeasurementUnits
    {
        None = 0x00,
        Hertz = 0x01,
        Watt = 0x02,
        Volt = 0x04,
        Ohm = 0x08,
        Seconds = 0x10,
        dBm = 0x20,
        dB = 0x40,
    }
}
