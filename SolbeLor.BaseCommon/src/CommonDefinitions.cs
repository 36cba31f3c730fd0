/*
 * Shared constants and limits for the base layer: USB and device timeouts, command framing sizes
 * and reserved command indices, measurement buffer sizes, frequency and span limits, retry and
 * error counts, minimum, maximum and default values for calibration and timing settings, JSON
 * options, USB ids and the serial numbers of test devices. Nearly all values are const or static
 * readonly. FilterMethodSwitchFrequency is the one member with a setter, so a change to it is seen
 * by every reader in the process. The test-device serial numbers are built from other fields here,
 * and BaseCommonExtensions.TestEngineTicked uses the same splitter.
 */
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using static System.Math;
using static SolbeLor.Tools.Common.Helper.CommonExtensions;

namespace SolbeLor.BaseCommon;

internal static class CommonDefinitions
{
    public const int UsbTimeout = 1000; //ms, for IN, OUT (read, write)
    public const int UsbEepromTimeout = 1000; //ms, for SETUP, no data (Readback, Backup, Restore, Factory settings, Status)

    public const double MinFSC = 0;
    public const double MaxFSC = 1023;    //0.250-4.044 V

    /// <summary>
    /// Eight commands fit one transfer: 4 × 64 bytes = 256 bytes, divided by the 32-byte
    /// CommandLength below gives 8. Changing either value alone breaks that relation.
    /// </summary>
    public const int CommandTransferCount = 8; //USB transfer (4*64Byte)/32Byte per Command
    public static readonly int RemoteDeviceConnectionTimeout = 10000;

    public static readonly int CommandLength = 32; //Byte, not to be changed !!
    /// <summary>
    /// The three reserved indices 0xFFFF, 0xFEEE and 0xFDDD all lie above MaxCommandIndex (32767),
    /// so they cannot clash with an ordinary command index.
    /// </summary>
    public static readonly ushort InvalidCommandIndex = ushort.MaxValue;
    public static readonly ushort SourceOffCommandIndex = 0xFEEE;
    public static readonly ushort GroundLoopCommandIndex = 0xFDDD;
    public static readonly int CommandFiFoSize = 32; // max. 32/2
    public static readonly byte MeasurementBlockSize = 64; //Byte
    /// <summary>
    /// 0x10000 is 65536 bytes, which is exactly 1024 blocks of 64 bytes.
    /// </summary>
    public static readonly int MeasurementBufferSize = 0x10000; //must be multiple of MeasurementBlockSize

    public static readonly ushort MaxDdsAdcValue = 4095;
    public static readonly ushort MinCommandTime = 10; // us

    public static readonly ushort MaxCommandIndex = 32767; // see: FPC!32767
    public static readonly double MinSpan = 1.0; // Hz min span
    public static readonly double MinSpanLower1Hz = 0.01; // Hz min span low frequency
    public static readonly int MaxFrequencyPrecision = 6; // decimal places

    public static readonly int MaximumNumberOfRetries = 5;
    /// <summary>
    /// This is written out as 10 rather than derived from MaximumNumberOfRetries, so changing the
    /// retry count does not change it.
    /// </summary>
    public static readonly int MaxErrorCount = 10; // 5 * 2
    public static readonly int HardwareTimeout = 500;

    public static readonly double DefaultIntermediateFrequency = 10.kHz();
    public static readonly double DefaultSwitchoverFrequency = 30.kHz();
    /// <summary>
    /// This is static and settable, so one assignment changes the value for all code in the
    /// process. It starts at 1.
    /// </summary>
    public static double FilterMethodSwitchFrequency { get; set; } = 1;

    public static readonly double DdsMultiplierSwitchoverFrequency = 100;
    public static readonly Version CalibrationVersion = new Version(1, 3, 1);
    public static readonly double MaxNominalImpedanceZ0 = 1e6;
    public static readonly double MinNominalImpedanceZ0 = 1e-12;
    public static readonly double DefaultLoadResistor = 50;
    public static readonly double DefaultNominalImpedanceZ0 = 50;
    public static readonly double DefaultShortDelayTime = 50e-12;
    public static readonly double DefaultLoadResistorImpedanceAdapter = 100;
    public static readonly double DefaultShortDelayTimeImpedanceAdapter = 0;

    public static readonly double MaxPathSwitchSettlingTime = 1000; // ms
    public static readonly double MinPathSwitchSettlingTime = 0; // ms
    public static readonly double MaxDutDelayTime = 60000; // ms
    public static readonly double MinDutDelayTime = 0; // ms
    public static readonly double MaxLoadResistor = 1000;
    public static readonly double MinLoadResistor = 1;
    public static readonly double MaxShortDelayTime = 0.5e-3; // s
    public static readonly double MinShortDelayTime = 0; // s
    public static readonly double MaxNumberOfAverageCycles = 1e9; // n
    public static readonly double MinNumberOfAverageCycles = 2;
    public static readonly double MaxNumberOfPoints = 100000;
    public static readonly int ResetDeviceTimeout = 3000;

    /// <summary>
    /// Each default in this group lies inside its minimum and maximum: 6 in 3–10, 0 in 0–2, 1 in
    /// 0.1–3 and 1 in 0.3–3.
    /// </summary>
    public static readonly double DefaultFilterPeriods = 6;
    public static readonly double MinimumFilterPeriods = 3;
    public static readonly double MaximumFilterPeriods = 10;
    public static readonly double DefaultTransientFactor = 0;
    public static readonly double MinimumTransientFactor = 0;
    public static readonly double MaximumTransientFactor = 2;
    public static readonly double DefaultDetectorTimeFactor = 1;
    public static readonly double MinimumDetectorTimeFactor = 0.1;
    public static readonly double MaximumDetectorTimeFactor = 3;
    public static readonly double DefaultHardwareSettlingTimeFactor = 1;
    public static readonly double MinimumHardwareSettlingTimeFactor = 0.3;
    public static readonly double MaximumHardwareSettlingTimeFactor = 3;

    /// <summary>
    /// This is one shared options instance with the Web defaults of System.Text.Json (camel-case
    /// names, case-insensitive matching). System.Text.Json rejects changes to options once they
    /// have been used for serialization.
    /// </summary>
    public static JsonSerializerOptions JsonSerializeOptions { get; } = new(JsonSerializerDefaults.Web);

    public static readonly TimeSpan MainWatchdogInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// USB vendor id of the Bode 100; its product ids are the values of DeviceType.
    /// </summary>
    public const uint Bode100VendorId = 0x156D;
    /// <summary>
    /// Both ids are the numeric values of DeviceType members, so they follow that enum.
    /// </summary>
    public const uint Bode100R1ProductId = (uint)Tools.Common.Devices.DeviceType.Bode100R1;
    public const uint Bode100R2ProductId = (uint)Tools.Common.Devices.DeviceType.Bode100R2;

    /// <summary>
    /// The device type of the demo Bode 100 (DeviceType.Bode100) as a number.
    /// </summary>
    public const int Bode100DemoProductId = (int)Tools.Common.Devices.DeviceType.Bode100;

    /// <summary>
    /// Static readonly fields are initialized in textual order, so this splitter and
    /// GenericTestDeviceSerialNumber must stay above the three composed serial numbers. With the
    /// values here, Bode100TestDeviceSerialNumber becomes "BODE100.TESTENGINE".
    /// </summary>
    public static readonly string TestEngineNameSplitter = ".";
    public static readonly string GenericTestDeviceSerialNumber = "TESTENGINE";
    public static readonly string Bode100TestDeviceSerialNumber = $"BODE100{TestEngineNameSplitter}{GenericTestDeviceSerialNumber}";
    public static readonly string Bode500TestDeviceSerialNumber = $"BODE500{TestEngineNameSplitter}{GenericTestDeviceSerialNumber}";
    public static readonly string FraneoTestDeviceSerialNumber = $"FRANEO{TestEngineNameSplitter}{GenericTestDeviceSerialNumber}";
}
