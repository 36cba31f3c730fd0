using System;

namespace SolbeLor.BaseCalibrator;

/// <summary>
/// Stages of the source attenuator; the attenuator code of the command definition holds one bit
/// per stage.
/// </summary>
[Flags]
internal enum SourceAttenuators
{
    dB5 = 1,
    dB10 = 2,
    dB20 = 4
}
