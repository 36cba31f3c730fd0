using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Testing;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common.Helper;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SolbeLor.Bode100.MidLayer;

/// <inheritdoc />
internal class TestEngineCalibration : Bode100R1DeviceCalibration
{
    /// <inheritdoc />
    public override ReceiverBandwidth MaxBandwidth => maxBandwidth;

    private readonly TestEngineBase engine;
    private ReceiverBandwidth maxBandwidth = ReceiverBandwidth.UpTo3MHz;

    /// <summary>
    /// Initializes a new instance of the <see cref="TestEngineCalibration"/> class.
    /// </summary>
    /// <param name="engine">Engine.</param>
    public TestEngineCalibration(TestEngineBase engine)
    {
        this.engine = engine;

        InitializeTestEngine();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TestEngineCalibration"/> class.
    /// </summary>
    /// <param name="engine">The engine.</param>
    /// <param name="flash">Flash.</param>
    public TestEngineCalibration(TestEngineBase engine, ReadOnlySpan<byte> flash) : base(flash)
    {
        this.engine = engine;

        InitializeTestEngine();
    }

    /// <inheritdoc />
    internal override FrequencyConfiguration CreateFrequencyConfiguration(IReadOnlyDeviceConfiguration setup,
        IEnumerable<ISamplesProcessor>? filterQueue)
    {
        var configuration = base.CreateFrequencyConfiguration(setup, filterQueue);
        // Only bandwidths beyond 5 MHz, which only the test-device path sets, get the longer
        // timing.
        if (maxBandwidth <= ReceiverBandwidth.UpTo5MHz)
            return configuration;
        
        // The wider bandwidth gets a five-fold detector interval (5250 with the R1 default of
        // 1050) and a settling time fixed at 84.
        configuration.DetectorMeasurementInterval *= 5;
        configuration.HardwareSettlingTime = 84;

        return configuration;
    }

    private void InitializeTestEngine()
    {
        // Only serials starting with the test-device prefix are affected. On x86 and x64 the
        // default of UpTo3MHz and the calibrated fSAdc stay; elsewhere both widen.
        if (!engine.SerialNumber.StartsWith(CommonDefinitions.Bode100TestDeviceSerialNumber))
            return;
        if (RuntimeInformation.ProcessArchitecture == Architecture.X86 ||
            RuntimeInformation.ProcessArchitecture == Architecture.X64)
        {
            // The engine samples at the rate the samples processors mix with: the calibrated
            // fSAdc (the engine's own default, 25 MHz / 256, is the rate of the revision 2).
            engine.SamplingRate = fSAdc;
            return;
        }

        maxBandwidth = ReceiverBandwidth.UpTo30MHz;
        // The engine and the calibration must use the same sampling rate, so both are set to 500
        // kHz together.
        engine.SamplingRate = fSAdc = 500.kHz();
    }
}
