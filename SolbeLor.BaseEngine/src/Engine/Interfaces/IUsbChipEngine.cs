/*
 * Adds two pieces of settable engine state: whether the source-off command was received and a
 * count of ground-loop samples. It also declares per-channel linear-path and impedance-bridge
 * flags.
 */
namespace SolbeLor.BaseEngine.Engine.Interfaces
{
    internal interface IUsbChipEngine : IEngine
    {
        bool SourceOffCommandReceived { get; set; }

        int GroundLoopSamplesReceived { get; set; }
    }
}

namespace SolbeLor.BaseEngine.Interfaces
{
    internal interface ILinearPathDefinition
    {
        bool Channel1Linear { get; set; }

        bool Channel2Linear { get; set; }
    }

    internal interface IImpedanceBridgeDefinition
    {
        bool Channel1ImpedanceBridge { get; set; }

        bool Channel2ImpedanceBridge { get; set; }
    }
}
