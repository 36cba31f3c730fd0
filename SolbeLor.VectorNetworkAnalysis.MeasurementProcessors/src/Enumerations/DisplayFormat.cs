/*
 * Defines the selectable display formats as single-bit flags, so a set of formats fits in one int
 * mask and can be tested with bitwise AND. Each member has a Display attribute that takes its
 * label from the Resources class. Each also has a CompatibleMeasurementType attribute that pairs a
 * MeasurementType with the mask of Operator values allowed for it. The composite formats Polar,
 * Smith, Nyquist and Nichols also list, in order, the component formats they are built from.
 */
using System.ComponentModel.DataAnnotations;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Attributes;
using Resources = SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Properties.Resources;

namespace SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Enumerations;

/// <summary>
/// Values are explicit, so declaration order and bit order differ. Bits 0 to 9 run from Magnitude
/// to Imaginary, but PhaseDegreeUnwrapped (bit 22), SmithReal (20) and SmithImaginary (21) are
/// declared early with high bits. A new member needs a free bit; 24 and up are unused.
/// </summary>
[Flags]
public enum DisplayFormat
{
    /// <summary>
    /// The full operator set is all four Operator bits, a mask of 0b1111 = 15.
    /// </summary>
    [Display(Name = "Magnitude", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.DataAndImage,
        Operator.Add | Operator.Subtract | Operator.MultiplyComplex | Operator.DivideComplex)]
    Magnitude = 0b0000_0000_0000_0000_0000_0000_0000_0001,

    [Display(Name = "MagnitudeDB", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.DataAndImage,
        Operator.Add | Operator.Subtract | Operator.MultiplyComplex | Operator.DivideComplex)]
    MagnitudeDB = 0b0000_0000_0000_0000_0000_0000_0000_0010,

    [Display(Name = "PhaseDegree", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.DataAndImage,
        Operator.Add | Operator.Subtract | Operator.MultiplyComplex | Operator.DivideComplex)]
    PhaseDegree = 0b0000_0000_0000_0000_0000_0000_0000_0100,

    /// <summary>
    /// Uses the PhaseDegree display resource, so it shows the same label as PhaseDegree, and it
    /// pairs with MeasurementType.None rather than DataAndImage.
    /// </summary>
    [Display(Name = "PhaseDegree", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.None,
        Operator.Add | Operator.Subtract | Operator.MultiplyComplex | Operator.DivideComplex)]
    PhaseDegreeUnwrapped = 0b0000_0000_0100_0000_0000_0000_0000_0000,

    [Display(Name = "PhaseRadian", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.DataAndImage,
        Operator.Add | Operator.Subtract | Operator.MultiplyComplex | Operator.DivideComplex)]
    PhaseRadian = 0b0000_0000_0000_0000_0000_0000_0000_1000,

    [Display(Name = "Tg", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.DataAndImage,
        Operator.Add | Operator.Subtract | Operator.MultiplyComplex | Operator.DivideComplex)]
    Tg = 0b0000_0000_0000_0000_0000_0000_0001_0000,

    /// <summary>
    /// Qualified as Attributes.DisplayFormat to tell the attribute apart from this enum of the same
    /// name. The array lists the components in order, here Magnitude then PhaseDegree.
    /// </summary>
    [Display(Name = "Polar", ResourceType = typeof(Resources))]
    [Attributes.DisplayFormat(new[] { Magnitude, PhaseDegree })]
    [CompatibleMeasurementType(MeasurementType.DataAndImage,
        Operator.Add | Operator.Subtract | Operator.MultiplyComplex | Operator.DivideComplex)]
    Polar = 0b0000_0000_0000_0000_0000_0000_0010_0000,

    /// <summary>
    /// SmithReal and SmithImaginary reuse the Real and Imaginary labels but are separate bits (20
    /// and 21) from Real and Imaginary (8 and 9), so a mask can tell them apart. Smith lists them
    /// as its components.
    /// </summary>
    [Display(Name = "Real", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.None,
        Operator.Add | Operator.Subtract | Operator.MultiplyComplex | Operator.DivideComplex)]
    SmithReal = 0b0000_0000_0001_0000_0000_0000_0000_0000,

    [Display(Name = "Imaginary", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.None,
        Operator.Add | Operator.Subtract | Operator.MultiplyComplex | Operator.DivideComplex)]
    SmithImaginary = 0b0000_0000_0010_0000_0000_0000_0000_0000,

    /// <summary>
    /// Smith and VSWR pair with MeasurementType.ImageOnly, unlike the DataAndImage formats.
    /// </summary>
    [Display(Name = "Smith", ResourceType = typeof(Resources))]
    [Attributes.DisplayFormat(new[] { SmithReal, SmithImaginary })]
    [CompatibleMeasurementType(MeasurementType.ImageOnly,
        Operator.Add | Operator.Subtract | Operator.MultiplyComplex | Operator.DivideComplex)]
    Smith = 0b0000_0000_0000_0000_0000_0000_0100_0000,

    [Display(Name = "VSWR", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.ImageOnly,
        Operator.Add | Operator.Subtract | Operator.MultiplyComplex | Operator.DivideComplex)]
    VSWR = 0b0000_0000_0000_0000_0000_0000_1000_0000,

    [Display(Name = "Real", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.DataAndImage,
        Operator.Add | Operator.Subtract | Operator.MultiplyComplex | Operator.DivideComplex)]
    Real = 0b0000_0000_0000_0000_0000_0001_0000_0000,

    [Display(Name = "Imaginary", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.DataAndImage,
        Operator.Add | Operator.Subtract | Operator.MultiplyComplex | Operator.DivideComplex)]
    Imaginary = 0b0000_0000_0000_0000_0000_0010_0000_0000,

    /// <summary>
    /// Rs, Ls, Cs, Rp, Lp and Cp allow only Add | Subtract (mask 0b0011 = 3). Rs, Ls and Cs pair
    /// with MeasurementType.Impedance; Rp, Lp and Cp pair with Admittance.
    /// </summary>
    [Display(Name = "Rs", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.Impedance, Operator.Add | Operator.Subtract)]
    Rs = 0b0000_0000_0000_0000_0000_0100_0000_0000,

    [Display(Name = "Ls", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.Impedance, Operator.Add | Operator.Subtract)]
    Ls = 0b0000_0000_0000_0000_0000_1000_0000_0000,

    [Display(Name = "Cs", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.Impedance, Operator.Add | Operator.Subtract)]
    Cs = 0b0000_0000_0000_0000_0001_0000_0000_0000,

    [Display(Name = "Rp", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.Admittance, Operator.Add | Operator.Subtract)]
    Rp = 0b0000_0000_0000_0000_0010_0000_0000_0000,

    [Display(Name = "Lp", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.Admittance, Operator.Add | Operator.Subtract)]
    Lp = 0b0000_0000_0000_0000_0100_0000_0000_0000,

    [Display(Name = "Cp", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.Admittance, Operator.Add | Operator.Subtract)]
    Cp = 0b0000_0000_0000_0000_1000_0000_0000_0000,

    /// <summary>
    /// Q and TanDelta share MeasurementType.Q and the Add | Subtract mask.
    /// </summary>
    [Display(Name = "Q", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.Q, Operator.Add | Operator.Subtract)]
    Q = 0b0000_0000_0000_0001_0000_0000_0000_0000,

    [Display(Name = "Nyquist", ResourceType = typeof(Resources))]
    [Attributes.DisplayFormat(new[] { Real, Imaginary })]
    [CompatibleMeasurementType(MeasurementType.DataAndImage,
        Operator.Add | Operator.Subtract | Operator.MultiplyComplex | Operator.DivideComplex)]
    Nyquist = 0b0000_0000_0000_0010_0000_0000_0000_0000,

    /// <summary>
    /// The components run PhaseDegree then MagnitudeDB, the reverse of Polar's magnitude-first
    /// order. This is the only member paired with MeasurementType.Data.
    /// </summary>
    [Display(Name = "Nichols", ResourceType = typeof(Resources))]
    [Attributes.DisplayFormat(new[] { PhaseDegree, MagnitudeDB })]
    [CompatibleMeasurementType(MeasurementType.Data,
        Operator.Add | Operator.Subtract | Operator.MultiplyComplex | Operator.DivideComplex)]
    Nichols = 0b0000_0000_0000_0100_0000_0000_0000_0000,

    /// <summary>
    /// Keeps DataAndImage like Tg, but narrows the operators to Add | Subtract.
    /// </summary>
    [Display(Name = "QTg", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.DataAndImage, Operator.Add | Operator.Subtract)]
    QTg = 0b0000_0000_0000_1000_0000_0000_0000_0000,

    /// <summary>
    /// Highest bit in use: bit 23, value 8,388,608.
    /// </summary>
    [Display(Name = "TanDelta", ResourceType = typeof(Resources))]
    [CompatibleMeasurementType(MeasurementType.Q, Operator.Add | Operator.Subtract)]
    TanDelta = 0b0000_0000_1000_0000_0000_0000_0000_0000
}
