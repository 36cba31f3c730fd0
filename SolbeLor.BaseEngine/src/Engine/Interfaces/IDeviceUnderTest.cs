/*
 * Describes a simulated device under test that is attached to a demo device. It holds a
 * configuration and one complex-valued function per channel, and exposes operations to save,
 * update or remove its configuration.
 */
using System.ComponentModel;
using SolbeLor.BaseCommon.Interfaces;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Devices;
using System;
using System.Numerics;

namespace SolbeLor.BaseEngine.Engine.Interfaces;

/// <summary>
/// Implements INotifyPropertyChanged, so listeners can observe changes to settable members such as
/// the channel functions. The configuration parameter is covariant, matching AvailableDuts, which
/// stores IDeviceUnderTest&lt;IDutConfiguration&gt;.
/// </summary>
internal interface IDeviceUnderTest<out TDutConfiguration> : INotifyPropertyChanged
    where TDutConfiguration : IDutConfiguration
{
    IDemoDeviceManager DemoDeviceManager { get; set; }

    TDutConfiguration DutConfiguration { get; }

    /// <summary>
    /// Functions for the 2 channels
    /// </summary>
    Func<double, Complex, Complex, Complex> FunctionChannel1 { get; set; }

    /// <summary>
    /// Has the same shape as FunctionChannel1: it takes a double and two complex values and returns
    /// a complex value.
    /// </summary>
    Func<double, Complex, Complex, Complex> FunctionChannel2 { get; set; }

    void SaveDutConfiguration();

    /// <summary>
    /// Update a dut configuration, just exchanging parameters.
    /// </summary>
    /// <param name="dutConfiguration">the dut configuration to update with</param>
    void UpdateDutConfiguration(IDutConfiguration dutConfiguration);

    void SelectFunctions(bool channel1ImpedanceBridgeOn, bool channel2ImpedanceBridgeOn, bool ohmSwitch1,
        bool ohmSwitch2, bool calibration50Ohm, bool calibrationShort, bool calibrationOpen, bool commonIn);

    void RemoveDutConfiguration();
}
