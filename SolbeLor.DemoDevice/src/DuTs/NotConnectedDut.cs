/*
 * Models a device under test with nothing attached. Each channel's function returns 1 when that
 * channel's impedance bridge is on and 0 when it is off, whatever the frequency or impedance. Open
 * calibration is left to the base class.
 */
namespace SolbeLor.DemoDevice.DuTs
{
    using System.Numerics;
    using SolbeLor.DemoDevice.DuTs.Configurations;
    using SolbeLor.DemoDevice.Enumerations;

    // ReSharper disable once CheckNamespace
    internal class NotConnectedDut : DutBase<NotConnectedDutConfiguration>
    {
        public NotConnectedDut(NotConnectedDutConfiguration configuration) : base(configuration)
        {
        }

        public override void SelectFunctions(bool channel1ImpedanceBridgeOn, bool channel2ImpedanceBridgeOn, bool ohmSwitch1, bool ohmSwitch2,
            bool calibration50Ohm, bool calibrationShort, bool calibrationOpen, bool commonIn)
        {
            // When open calibration is requested, the base implementation alone chooses both
            // channel functions and this method stops.
            if (calibrationOpen)
            {
                base.SelectFunctions( channel1ImpedanceBridgeOn, channel2ImpedanceBridgeOn, ohmSwitch1, ohmSwitch2, calibration50Ohm, calibrationShort, true, commonIn);
                return;
            }

            // The lambdas ignore all their arguments, so each channel's response is flat across
            // every frequency and impedance.
            if (channel1ImpedanceBridgeOn)
            {
                FunctionChannel1 = (frequency, z, referenceZ) => 1;
            }
            else
            {
                FunctionChannel1 = (frequency, z, referenceZ) => 0;
            }

            if (channel2ImpedanceBridgeOn)
            {
                FunctionChannel2 = (frequency, z, referenceZ) => 1;
            }
            else
            {
                FunctionChannel2 = (frequency, z, referenceZ) => 0;
            }

        }
    }
}
