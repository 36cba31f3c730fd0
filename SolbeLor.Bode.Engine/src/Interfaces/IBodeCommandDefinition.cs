using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Interfaces;

namespace SolbeLor.Bode.Engine.Interfaces;

/// <summary>
/// Measurement command of the Bode 500: the input paths of both channels besides the embedded
/// command settings.
/// </summary>
internal interface IBodeCommandDefinition : IEmbeddedEngineCommandDefinition, ILinearPathDefinition, IImpedanceBridgeDefinition
{
    bool Channel1Resistor50Ohm { get; set; }

    bool Channel2Resistor50Ohm { get; set; }

    new bool Channel1ImpedanceBridge { get; set; }

    new bool Channel2ImpedanceBridge { get; set; }

    bool Channel1DC { get; set; }

    bool Channel2DC { get; set; }
}

/// <summary>
/// Measurement command of the Bode 100 (both revisions): calibration standards, inputs and the
/// switches whose changes need a settling delay.
/// </summary>
internal interface IBode100CommandDefinition : IUsbChipCommandDefinition, IImpedanceBridgeDefinition
{
    bool Calibration50Ohm { get; set; }

    bool CalibrationShort { get; set; }

    bool CalibrationOpen { get; set; }

    bool CalibrationDC { get; set; }

    bool CommonIn { get; set; }

    bool Channel1On { get; set; }

    bool Channel2On { get; set; }

    bool Channel1Resistor50Ohm { get; set; }

    bool Channel2Resistor50Ohm { get; set; }

    bool Channel1DC { get; set; }

    bool Channel2DC { get; set; }

    /// <summary>
    /// Equal for two commands whose switches need no settling time between them.
    /// </summary>
    int HardwareDelayIndex { get; }
}
