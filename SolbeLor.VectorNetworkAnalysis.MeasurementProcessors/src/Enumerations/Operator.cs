/*
 * Four single-bit flags for arithmetic on operands A and B. Display gives each its symbol and
 * formula, and the bits combine into allowed-operator masks.
 */
using System.ComponentModel.DataAnnotations;

namespace SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Enumerations;

[Flags]
public enum Operator
{
    [Display(Name = "+", Description = "A + B")]
    Add = 0b0000_0001,

    [Display(Name = "-", Description = "A - B")]
    Subtract = 0b0000_0010,

    [Display(Name = "*", Description = "A * B")]
    MultiplyComplex = 0b0000_0100,

    [Display(Name = "/", Description = "A / B")]
    DivideComplex = 0b0000_1000
}
