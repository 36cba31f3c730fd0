/*
 * Keeps one gain value in dB per parameter. Fill in the base collection creates each entry at its
 * address through CreateEntry. Each entry reads and writes one signed word in 0.001 dB steps when
 * the owner has a memory image, and otherwise holds the value in a field.
 */
using SolbeLor.BaseCalibrator.MemoryMapping;

namespace SolbeLor.BaseCalibrator.Collections;

/// <summary>
/// Table of gain values, 2 bytes an entry: the gain in 0.001 dB.
/// </summary>
internal class GainMemoryCollection<TParameter> : MemoryCollection<TParameter, GainMemoryObject<TParameter>>
{
    public GainMemoryCollection(MemoryMappingBase owner, int firstEntryAddress, int lastEntryAddress)
        : base(owner, firstEntryAddress, lastEntryAddress, GainMemoryObject<TParameter>.Size)
    {
    }

    protected override GainMemoryObject<TParameter> CreateEntry(TParameter parameter, int address) => new(Owner, parameter, address);
}

/// <summary>
/// Gain of one parameter in dB.
/// </summary>
internal class GainMemoryObject<TParameter> : MemoryObject<TParameter>
{
    /// <summary>
    /// The base collection steps addresses by this size, so the i-th entry lies at the first entry
    /// address plus 2·i.
    /// </summary>
    internal const int Size = 2;
    private const double Lsb = 0.001;

    private double gain;

    public GainMemoryObject(MemoryMappingBase owner, TParameter parameter, int address) : base(owner, parameter, address)
    {
    }

    public double Gain
    {
        // With an image the word at offset 0 is scaled by Lsb, so a stored 1500 reads as 1.5 dB.
        get => IsInMemory ? ReadWord(0, Lsb) : gain;
        set
        {
            // The field is set even when an image exists, so the last value stays held in the
            // entry.
            gain = value;
            if (IsInMemory)
                WriteWord(0, value, Lsb);
        }
    }
}
