using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolbeLor.BaseCalibrator.MemoryMapping;

namespace SolbeLor.BaseCalibrator.Collections;

/// <summary>
/// Table of calibration values in the calibration memory: one entry per parameter (a frequency,
/// an attenuator, ...), each entry <see cref="MemoryObject{TParameter}.EntrySize"/> bytes long, the
/// first at the first entry address and the last at most at the last entry address.
/// </summary>
internal abstract class MemoryCollection<TParameter, TMemoryObject> : IEnumerable<TMemoryObject>
    where TMemoryObject : MemoryObject<TParameter>
{
    private readonly List<TMemoryObject> entries = [];
    private readonly Dictionary<TParameter, TMemoryObject> entriesByParameter = [];

    protected MemoryCollection(MemoryMappingBase owner, int firstEntryAddress, int lastEntryAddress, int entrySize)
    {
        Owner = owner;
        FirstEntryAddress = firstEntryAddress;
        // Both ends are entry addresses, so 48..76 with 4 bytes per entry holds 8 entries.
        Capacity = (lastEntryAddress - firstEntryAddress) / entrySize + 1;
        EntrySize = entrySize;
    }

    protected MemoryMappingBase Owner { get; }

    public int FirstEntryAddress { get; }

    public int Capacity { get; }

    public int EntrySize { get; }

    public int Count => entries.Count;

    /// <summary> The entry of <paramref name="parameter"/>; a parameter without an entry throws <see cref="KeyNotFoundException"/> </summary>
    public TMemoryObject this[TParameter parameter] => entriesByParameter[parameter];

    /// <summary>
    /// Assigns the parameters to the entries in their order: the i-th parameter to the entry at
    /// the first entry address plus i entry sizes. Parameters beyond the capacity get no entry.
    /// </summary>
    public void Fill(IEnumerable<TParameter> parameters)
    {
        entries.Clear();
        entriesByParameter.Clear();
        foreach (var parameter in parameters.Take(Capacity))
        {
            var entry = CreateEntry(parameter, FirstEntryAddress + entries.Count * EntrySize);
            entriesByParameter.Add(parameter, entry);
            entries.Add(entry);
        }
    }

    protected abstract TMemoryObject CreateEntry(TParameter parameter, int address);

    public IEnumerator<TMemoryObject> GetEnumerator() => entries.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// One entry of a <see cref="MemoryCollection{TParameter, TMemoryObject}"/>. Devices with a
/// calibration memory image keep the value in the image (as 16-bit little-endian words); devices
/// without one (the XML calibration of the Bode 500) keep it in the entry.
/// </summary>
internal abstract class MemoryObject<TParameter>
{
    protected MemoryObject(MemoryMappingBase owner, TParameter parameter, int address)
    {
        Owner = owner;
        Parameter = parameter;
        Address = address;
    }

    protected MemoryMappingBase Owner { get; }

    public TParameter Parameter { get; }

    public int Address { get; }

    /// <summary> Whether the value lies in the owner's memory image </summary>
    protected bool IsInMemory => Owner.Memory.Count > 0;

    /// <summary> The signed word at <see cref="Address"/> plus <paramref name="offset"/>, times <paramref name="lsb"/> </summary>
    protected double ReadWord(int offset, double lsb) => Owner.ReadDouble(Address + offset) * lsb;

    /// <summary> Writes <paramref name="value"/> in steps of <paramref name="lsb"/> as signed word at <see cref="Address"/> plus <paramref name="offset"/> </summary>
    protected void WriteWord(int offset, double value, double lsb) => Owner.WriteDouble(Address + offset, value / lsb);
}
