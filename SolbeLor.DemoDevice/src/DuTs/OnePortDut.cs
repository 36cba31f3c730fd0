/*
 * Models a one-port device under test whose channel functions are built from text expressions
 * through ParseFunction. Channel 1 is a constant. Channel 2, when its bridge is on, is the
 * configured impedance divided by that impedance plus 50. Open calibration is left entirely to the
 * base class.
 */
namespace SolbeLor.DemoDevice.DuTs
{
    using System;
    using System.Numerics;
    using DemoDevice.DuTs.Configurations;
    using DemoDevice.Enumerations;
    using Mages.Core.Runtime.Converters;
    using static System.Double;

    // ReSharper disable once CheckNamespace
    internal class OnePortDut : DutBase<OnePortDutConfiguration>
    {
        public OnePortDut(OnePortDutConfiguration configuration) : base(configuration)
        {
        }

        public override void SelectFunctions(bool channel1ImpedanceBridgeOn, bool channel2ImpedanceBridgeOn, bool ohmSwitch1, bool ohmSwitch2,
            bool calibration50Ohm, bool calibrationShort, bool calibrationOpen, bool commonIn)
        {
            // With open calibration requested, the base implementation sets the functions and none
            // of the code below runs.
            if (calibrationOpen)
            {
                base.SelectFunctions( channel1ImpedanceBridgeOn, channel2ImpedanceBridgeOn, ohmSwitch1, ohmSwitch2, calibration50Ohm, calibrationShort, true, commonIn);

                return;
            }

            // Channel 1 becomes the constant expression "1" when its bridge is on and "0"
            // otherwise.
            FunctionChannel1 = this.ParseFunction(channel1ImpedanceBridgeOn ? "1" : "0");

            if (channel2ImpedanceBridgeOn)
            {
                // An infinite impedance in the ratio below would give infinity over infinity,
                // which is not a number, so the ratio's limit of 1 is used instead. Both signs are
                // checked.
                if (Interpret(this.DutConfiguration.ImpedanceZ).ToNumber().Equals(PositiveInfinity) ||
                    Interpret(this.DutConfiguration.ImpedanceZ).ToNumber().Equals(NegativeInfinity))
                {
                    FunctionChannel2 = this.ParseFunction("1");
                }
                else
                {
                    // The impedance text is wrapped in parentheses so that a compound expression
                    // stays grouped. For example, an impedance of "50" gives (50) / ((50) + 50),
                    // which is 0.5.
                    var stringExpression = $"({this.DutConfiguration.ImpedanceZ}) / (({this.DutConfiguration.ImpedanceZ}) + 50)";
                    FunctionChannel2 = this.ParseFunction(stringExpression);
                }
            }
            else
            {
                FunctionChannel2 = this.ParseFunction("0");
            }
        }
    }
}
