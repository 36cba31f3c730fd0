using System.Collections.Generic;
using System.Numerics;
using SolbeLor.BaseCalibrator.MemoryMapping;

namespace SolbeLor.BaseCalibrator.Collections;

/// <summary>
/// Table of reflection factor deviations, 4 bytes an entry: the real part, then the imaginary
/// part, each in steps of 1e-5 (the device adds them to the nominal reflection factor of the
/// standard).
/// </summary>
internal class ReflectionFactorMemoryCollection<TParameter> : MemoryCollection<TParameter, ReflectionFactorMemoryObject<TParameter>>
{
    public ReflectionFactorMemoryCollection(MemoryMappingBase owner, int firstEntryAddress, int lastEntryAddress)
        : base(owner, firstEntryAddress, lastEntryAddress, ReflectionFactorMemoryObject<TParameter>.Size)
    {
    }

    /// <summary> Sets the deviation of each parameter of <paramref name="values"/> </summary>
    public void AddDictionary(IDictionary<TParameter, Complex> values)
    {
        foreach (var value in values)
            this[value.Key].ComplexValue = value.Value;
    }

    protected override ReflectionFactorMemoryObject<TParameter> CreateEntry(TParameter parameter, int address) => new(Owner, parameter, address);
}

/// <summary>
/// Reflection factor deviation of one parameter.
/// </summary>
internal class ReflectionFactorMemoryObject<TParameter> : MemoryObject<TParameter>
{
    internal const int Size = 4;
    private const double Lsb = 1e-5;

    private Complex complexValue;

    public ReflectionFactorMemoryObject(MemoryMappingBase owner, TParameter parameter, int address) : base(owner, parameter, address)
    {
    }

    public Complex ComplexValue
    {
        get => IsInMemory ? new Complex(ReadWord(0, Lsb), ReadWord(2, Lsb)) : complexValue;
        set
        {
            complexValue = value;
            if (!IsInMemory)
                return;
            WriteWord(0, value.Real, Lsb);
            WriteWord(2, value.Imaginary, Lsb);
        }
    }
}
