/*
 * Keeps a gain in dB and a phase in degrees per parameter as two words, and exposes them as one
 * complex number. With a memory image the getter turns the words into a complex value through
 * ToMagnitude and ToRadian. The setter writes them back through ToDB and ToDegree. Without an
 * image the value lives only in a field.
 */
using System.Numerics;
using SolbeLor.BaseCalibrator.MemoryMapping;

namespace SolbeLor.BaseCalibrator.Collections;

/// <summary>
/// Table of gain/phase values, 4 bytes an entry: the gain in 0.001 dB, then the phase in 0.001°.
/// </summary>
internal class GainPhaseMemoryCollection<TParameter> : MemoryCollection<TParameter, GainPhaseMemoryObject<TParameter>>
{
    public GainPhaseMemoryCollection(MemoryMappingBase owner, int firstEntryAddress, int lastEntryAddress)
        : base(owner, firstEntryAddress, lastEntryAddress, GainPhaseMemoryObject<TParameter>.Size)
    {
    }

    protected override GainPhaseMemoryObject<TParameter> CreateEntry(TParameter parameter, int address) => new(Owner, parameter, address);
}

/// <summary>
/// Gain/phase value of one parameter.
/// </summary>
internal class GainPhaseMemoryObject<TParameter> : MemoryObject<TParameter>
{
    /// <summary>
    /// Two words: the gain at offset 0 and the phase at offset 2.
    /// </summary>
    internal const int Size = 4;
    private const double Lsb = 0.001;

    /// <summary>
    /// Starts at Complex.One, so an entry without an image reports magnitude 1 and phase 0 until it
    /// is set.
    /// </summary>
    private Complex complexValue = Complex.One;

    public GainPhaseMemoryObject(MemoryMappingBase owner, TParameter parameter, int address) : base(owner, parameter, address)
    {
    }

    public Complex ComplexValue
    {
        // Both words use 0.001 steps; a stored phase word of 90000 reads as 90° before ToRadian
        // converts it.
        get => IsInMemory
            ? Complex.FromPolarCoordinates(ReadWord(0, Lsb).ToMagnitude(), ReadWord(2, Lsb).ToRadian())
            : complexValue;
        set
        {
            complexValue = value;
            // Without an image only the field holds the value, so nothing is written.
            if (!IsInMemory)
                return;
            WriteWord(0, value.Magnitude.ToDB(), Lsb);
            WriteWord(2, value.Phase.ToDegree(), Lsb);
        }
    }
}
