/*
 * Drives one embedded measurement board. Static setup reads the hardware revision from four GPIO
 * inputs, the expected FPGA version from embedded firmware text, and the serial number. Each
 * instance opens two SPI buses, GPIO status and control lines, two I2C temperature sensors and a
 * real-time clock. Init checks whether the FPGA already reports the expected version; if not, it
 * opens the configuration pins and returns early, and then ProgramEngine streams an image and
 * CheckFirmwareDownload waits for the FPGA to start. Once programmed, InitializeDataInterface
 * opens the measurement block device and pulses both resets, after which ReadMeasurementDataAsync
 * reads whenever the transmission-ready line is high. GPIO edge handlers turn the overflow and
 * invalid-command lines into engine errors and events.
 */
#nullable enable

namespace SolbeLor.EmbeddedDevice;

using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Device.Gpio;
using System.Device.I2c;
using System.Device.Spi;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BaseCommon;
using BaseCommon.Interfaces;
using BaseCommon.ResourceLibrary;
using BaseEngine.Engine;
using BaseEngine.Engine.Interfaces;
using BaseEngine.Enumerations;
using Commands;
using FileResources;
using global::SolbeLor.EmbeddedDevice.Helper;
using Interfaces;
using Iot.Device.CpuTemperature;
using Iot.Device.Lm75;
using Iot.Device.Rtc;
using Results;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Devices;
using BaseCommon.Enumerations;

/// <summary>
/// Class Bode500R1Device.
/// Implements the <see cref="SolbeLor.EmbeddedDevice.Interfaces.IEmbeddedDevice" />
/// </summary>
/// <seealso cref="SolbeLor.EmbeddedDevice.Interfaces.IEmbeddedDevice" />
internal class Bode500R1Device : IEmbeddedDevice, IDevice<Bode500R1Device>
{
    #region Static Fields

    private static readonly LogLevel DefaultLogLevel = LogLevel.Information;

    private static readonly LogLevel DebugLogLevel = LogLevel.Debug;

    /// <summary>
    /// Block device that InitializeDataInterface opens as FpgaData and that
    /// ReadMeasurementDataAsync reads measurement blocks from.
    /// </summary>
    private static readonly string DataPath = "/dev/mtd1";

    /// <summary>
    /// Default image for ProgramEngine, used whenever no file name is passed.
    /// </summary>
    private static readonly byte[] FpgaImage = Files.FpgaImage;

    /// <summary>
    /// Stays null unless the static constructor detects this device type; every instance method
    /// that opens pins dereferences it with the null-forgiving operator, so instances are only
    /// usable on that hardware.
    /// </summary>
    private static readonly EmbeddedGpioController? GpioController = null;

    /// <summary>
    /// Read on first access only: the trimmed file text if the file exists, otherwise the fallback
    /// value from the definitions.
    /// </summary>
    public static readonly Lazy<string> BoardSerialNumber = new(() =>
        File.Exists(CommonBode500Definitions.BoardSerialNumberFile)
            ? File.ReadAllText(CommonBode500Definitions.BoardSerialNumberFile).Trim()
            : CommonBode500Definitions.InitializationBoardSerialNumber);
    /// <summary>
    /// A missing file yields an empty Version (0.0); text that is not a valid version throws on the
    /// first access to Value.
    /// </summary>
    public static readonly Lazy<Version> FirmwareVersion = new(() =>
        File.Exists(CommonBodeDefinitions.ImageVersionFile)
            ? new Version(File.ReadAllText(CommonBodeDefinitions.ImageVersionFile).Trim())
            : new Version());

    #endregion

    #region Fields

    /// <summary>
    /// Handlers are created once in the constructor and kept in fields so that Dispose can
    /// unregister the same delegate instances it registered.
    /// </summary>
    private readonly PinChangeEventHandler confDonePinChangedHandler;

    private readonly PinChangeEventHandler nStatusChangedHandler;

    private readonly PinChangeEventHandler nInitDoneChangedHandler;

    private readonly PinChangeEventHandler hwResetStateChangedHandler;

    private readonly PinChangeEventHandler transmissionReadyHandler;

    private readonly PinChangeEventHandler invalidCommandHandler;

    private readonly PinChangeEventHandler commandFiFoOverflowHandler;

    private readonly PinChangeEventHandler dataFiFoOverflowHandler;

    private readonly PinChangeEventHandler ledErrorHandler;

    /// <summary>
    /// Five-byte request sent by CheckFpgaVersion; the reply has the same length, and bytes 2 to 4
    /// of it are read.
    /// </summary>
    private readonly byte[] getVersionCommandData = new byte[5] { 0xff, 0x00, 0x00, 0x00, 0x00 };

    /// <summary>
    /// Version reported by the FPGA itself, compared with the static FpgaVersion taken from the
    /// firmware text.
    /// </summary>
    private ushort fpgaVersion;

    private SpiDevice? measurementCommandDevice;

    private SpiDevice? statusCommandDevice;

    private EmbeddedGpioPin? confDonePin;

    private EmbeddedGpioPin? nStatusPin;

    private EmbeddedGpioPin? nConfigPin;

    private EmbeddedGpioPin? nInitDonePin;

    private EmbeddedGpioPin? fpgaResetPin;

    private EmbeddedGpioPin? hwResetPin;

    private EmbeddedGpioPin? hwResetStatePin;

    private EmbeddedGpioPin? transmissionReadyPin;

    private EmbeddedGpioPin? invalidCommandPin;

    private EmbeddedGpioPin? commandFiFoOverflowPin;

    private EmbeddedGpioPin? dataFiFoOverflowPin;

    private EmbeddedGpioPin? ledErrorPin;

    /// <summary>
    /// Last published temperatures; the timer raises TemperatureUpdate only when a new reading
    /// moves at least one of them by 0.1 or more.
    /// </summary>
    private double cpuTemperature;

    private double temperature1;

    private double temperature2;

    private Timer? temperatureTimer;

    private I2cDevice? temperatureDevice1;

    private I2cDevice? temperatureDevice2;

    private CpuTemperature? cpuSensor;

    private Lm75? temperatureSensor1;

    private Lm75? temperatureSensor2;

    private I2cDevice? rtcDevice;

    private Ds1307? rtc;

    /// <summary>
    /// Set by Init from the status LED off time; Reset and ResetDevice use it to pick the LED off
    /// time they send.
    /// </summary>
    private bool isBooting;

    #endregion
    #region Constructors
    /// <summary>
    /// Initializes static members of the <see cref="Bode500R1Device"/> class.
    /// </summary>
    static Bode500R1Device()
    {
        // On any other device type, only the serial number is set; Revision and FpgaVersion stay
        // 0, GpioController stays null and the thread pool is left as it is.
        if (!CommonBodeDefinitions.IsDeviceType(DeviceType.Bode500R1).GetValueOrDefault())
        {
            SerialNumber = Environment.MachineName;
            return;
        }
        GpioController = new EmbeddedGpioController();

        using var revisionPin1 = GpioController.LogAndOpenPin(4, 2, PinMode.Input, "Revision #1");
        using var revisionPin2 = GpioController.LogAndOpenPin(4, 4, PinMode.Input, "Revision #2");
        using var revisionPin3 = GpioController.LogAndOpenPin(4, 6, PinMode.Input, "Revision #3");
        using var revisionPin4 = GpioController.LogAndOpenPin(4, 13, PinMode.Input, "Revision #4");

        // Each revision input that reads Low sets one bit, so the inputs act as an active-low
        // 4-bit number; for example, inputs 1 and 3 low with 2 and 4 high give 0x01 + 0x04 = 5.
        Revision = (revisionPin1.Value == PinValue.Low ? 0x01 : 0x00)
                  + (revisionPin2.Value == PinValue.Low ? 0x02 : 0x00)
                  + (revisionPin3.Value == PinValue.Low ? 0x04 : 0x00)
                  + (revisionPin4.Value == PinValue.Low ? 0x08 : 0x00);

        Log.Write(() => $"{nameof(Revision)}: {Revision:X}", DefaultLogLevel);

        string fpgaVersion = Files.FpgaVersion;
        // Looks for x"…" with exactly four hex digits and parses those digits as hex; text
        // containing x"0102" gives 0x0102 = 258. Without a match the group is empty, ushort.Parse
        // throws and type initialization fails.
        var regex = new Regex("x\"([0-9a-fA-F]{4})\"");
        Match match = regex.Match(fpgaVersion);
        FpgaVersion = ushort.Parse(match.Groups[1].Value, NumberStyles.AllowHexSpecifier);
        Log.Write(() => $"{nameof(FpgaVersion)}: {FpgaVersion}", DefaultLogLevel);

        if (File.Exists(CommonBodeDefinitions.SerialNumberFile))
        {
            // Null padding is stripped before surrounding whitespace, so a file holding "SN\0\0"
            // yields "SN".
            SerialNumber = File.ReadAllText(CommonBodeDefinitions.SerialNumberFile).Trim('\0').Trim();
        }
        else
        {
            SerialNumber = "INVALID";
        }

        Log.Write(() => "SerialNumber: " + SerialNumber, DefaultLogLevel);

        // https://aka.ms/dotnet/threadpool/throttling
        ThreadPool.GetMinThreads(out int workerThreads, out int completionPortThreads);
        // Raises the minimum worker and completion-port thread counts to at least 16; with a
        // minimum of 4 workers, for example, newWorkerThreads becomes 16.
        const int threadsDeadlockThreshold = 16;
        int newWorkerThreads = Math.Max(workerThreads, threadsDeadlockThreshold);
        int newCompletionPortThreads = Math.Max(completionPortThreads, threadsDeadlockThreshold);
        // Skips the change whenever the worker minimum is already 16 or more, even if the
        // completion-port minimum is lower.
        if (newWorkerThreads <= workerThreads)
        {
            return;
        }

        Log.Write(() => string.Format(LogMessages.IncreaseThreadPoolMinThreads, workerThreads, newWorkerThreads, completionPortThreads, newCompletionPortThreads));
        _ = ThreadPool.SetMinThreads(newWorkerThreads, newCompletionPortThreads);
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="Bode500R1Device"/> class.
    /// </summary>
    public Bode500R1Device()
    {
        this.confDonePinChangedHandler = (_, e) =>
        {
            Log.Write(() => $"{nameof(confDonePin)} -> {e.ChangeType}", DebugLogLevel);
        };
        this.nStatusChangedHandler = (_, e) =>
        {
            Log.Write(() => $"{nameof(nStatusPin)} -> {e.ChangeType}", DebugLogLevel);
        };
        this.nInitDoneChangedHandler = (_, e) =>
        {
            Log.Write(() => $"{nameof(nInitDonePin)} -> {e.ChangeType}", DebugLogLevel);
        };
        this.hwResetStateChangedHandler = (_, e) =>
        {
            Log.Write(() => $"{nameof(hwResetStatePin)} -> {e.ChangeType}", DebugLogLevel);
        };
        // Registered for rising edges only, so each new transmission-ready edge raises DataReady
        // once.
        this.transmissionReadyHandler = (_, _) =>
        {
            this.DataReady?.Invoke(this, EventArgs.Empty);
        };
        // Registered for both edges: a falling edge is only logged at information level, while a
        // rising edge reads the error register and reports corrupt samples to the engine.
        this.invalidCommandHandler = (_, e) =>
        {
            Log.Write(() => $"{nameof(invalidCommandPin)} -> {e.ChangeType}", 
                e.ChangeType == PinEventTypes.Falling ? LogLevel.Information : LogLevel.Error);
            // The status SPI device is created in Init, so an edge arriving before Init is only
            // logged.
            if (e.ChangeType == PinEventTypes.Falling ||this.statusCommandDevice == null)
            {
                return;
            }

            ReadErrorRegisterResult status = this.WriteCommand(new ReadErrorRegisterCommand());
            Log.Write(() => $"{nameof(ReadErrorRegisterCommand)}: {status}", LogLevel.Error);
            // Does nothing until Open has set Engine.
            this.Engine?.RaiseCorruptSamplesError(CorruptSampleBlockReason.InvalidCommand, () => nameof(this.invalidCommandPin));
        };
        // Registered for rising edges only; logs with the static serial number and reports a
        // command FIFO overflow to the engine, if one is set.
        this.commandFiFoOverflowHandler = (_, e) =>
        {
            Log.Write(() => $"{nameof(ResourcesText.CommandFiFoOverflow)}: {SerialNumber} -> {e.ChangeType}", LogLevel.Error);
            this.Engine?.RaiseCorruptSamplesError(CorruptSampleBlockReason.CommandFiFoOverflow, () => Exceptions.CommandFiFoOverflow);
        };
        this.dataFiFoOverflowHandler = (_, e) =>
        {
            Log.Write(() => $"{nameof(ResourcesText.AdcFiFoOverflow)}: {SerialNumber} -> {e.ChangeType}", LogLevel.Error);
            this.Engine?.RaiseCorruptSamplesError(CorruptSampleBlockReason.DataFiFoOverflow, () => Exceptions.AdcFifoOverflow);
        };
        // Raises LedError only on a rising edge while nInitDonePin reads Low. When Init did not
        // open the configuration pins, nInitDonePin is null, the comparison is false and only the
        // log entry remains.
        this.ledErrorHandler = (_, e) =>
        {
            Log.Write(
                () => $"{nameof(ledErrorPin)} -> {e.ChangeType}",
                e.ChangeType == PinEventTypes.Rising ? LogLevel.Warning : DefaultLogLevel);
            if (e.ChangeType == PinEventTypes.Rising && this.nInitDonePin?.Value == PinValue.Low)
            {
                this.LedError?.Invoke(this, EventArgs.Empty);
            }
        };
    }

    /// <summary>
    /// Finalizes an instance of the <see cref="Bode500R1Device" /> class.
    /// </summary>
    ~Bode500R1Device()
    {
        // Runs the non-disposing path, which releases hardware handles but keeps the SPI and
        // FpgaData references.
        this.Dispose(false);
    }

    #endregion
    #region Properties

    /// <summary>
    /// Gets the device type.
    /// </summary>
    /// <value>The device type.</value>
    public DeviceType DeviceType => DeviceType.Bode500R1;

    /// <summary>
    /// Gets the vendor identifier.
    /// </summary>
    /// <value>The vendor identifier.</value>
    public uint VendorId => 5485u;

    /// <summary>
    /// Gets the product identifier.
    /// </summary>
    /// <value>The product identifier.</value>
    public uint ProductId => 23u;

    /// <summary>
    /// Gets the revision.
    /// </summary>
    /// <value>The revision.</value>
    public static int Revision { get; }

    /// <summary>
    /// Gets the serial number.
    /// </summary>
    /// <value>The serial number.</value>
    public static string SerialNumber { get; }

    /// <summary>
    /// Gets the serial number.
    /// </summary>
    /// <value>The serial number.</value>
    string IEmbeddedDevice.SerialNumber => SerialNumber;

    /// <summary>
    /// Gets a value indicating whether this instance is programmed.
    /// </summary>
    /// <value><c>true</c> if this instance is programmed; otherwise, <c>false</c>.</value>
    public bool IsProgrammed { get; private set; }

    /// <summary>
    /// Gets the calibration file path.
    /// </summary>
    /// <value>The calibration file path.</value>
    internal static string CalibrationFilePath => CommonBodeDefinitions.CalibrationFile;

    /// <summary>
    /// Gets or sets the version of the FPGA file provided with the firmware image.
    /// </summary>
    /// <value>The FPGA version.</value>
    internal static ushort FpgaVersion { get; set; }

    /// <summary>
    /// Gets or sets the FPGA data.
    /// </summary>
    /// <value>The FPGA data.</value>
    internal FileStream? FpgaData { get; private set; }

    /// <summary>
    /// Gets or sets the RTC date time.
    /// </summary>
    /// <value>The RTC date time.</value>
    public DateTimeOffset RtcDateTime
    {
        // Both accessors require Init to have created the RTC.
        get => this.rtc!.DateTime;
        set => this.rtc!.DateTime = value;
    }

    /// <summary>
    /// Reads the sensor temperatures.
    /// </summary>
    /// <returns>The CPU temperature and the temperatures of both sensors in degrees Celsius.</returns>
    internal (double, double, double) ReadSensorTemperatures()
    {
        // A sensor that failed to initialize, or is not yet created, reads as 0 degrees rather
        // than throwing.
        double cpuValue = this.cpuSensor?.Temperature.DegreesCelsius ?? 0;
        double temperature1Value = this.temperatureSensor1?.Temperature.DegreesCelsius ?? 0;
        double temperature2Value = this.temperatureSensor2?.Temperature.DegreesCelsius ?? 0;
        return (cpuValue, temperature1Value, temperature2Value);
    }

    /// <summary>
    /// Gets or sets the initialize values.
    /// </summary>
    /// <value>The initialize values.</value>
    public InitValues? InitValues { get; set; }

    /// <summary>
    /// Set only through Open; the invalid-command and overflow handlers report corrupt sample
    /// blocks through it.
    /// </summary>
    public IEngine<Bode500R1Device>? Engine { get; private set; }

    /// <summary>
    /// Determines whether this instance is data ready.
    /// </summary>
    /// <returns><c>true</c> if this instance is data ready; otherwise, <c>false</c>.</returns>
    public bool IsDataReady => this.transmissionReadyPin?.Value == PinValue.High;

    #endregion
    #region Event Methods exposed by IEmbeddedDevice

    /// <summary>
    /// Occurs when [data ready].
    /// </summary>
    public event EventHandler? DataReady;

    /// <summary>
    /// Occurs when [led error].
    /// </summary>
    public event EventHandler? LedError;

    /// <summary>
    /// Occurs when [temperature changed].
    /// </summary>
    public event EventHandler<EventArgs<(double CpuValue, double Temperature1, double Temperature2)>>? TemperatureUpdate;

    #endregion
    #region Methods exposed by IEmbeddedDevice

    /// <summary>
    /// Enumerates connected devices.
    /// </summary>
    /// <returns>Dictionary&lt;System.String, DeviceInformation&gt;.</returns>
    public Dictionary<string, DeviceInformation> EnumerateDevices()
    {
        // Always holds exactly one entry, keyed by this board's serial number; the lazy firmware
        // version and board serial are read on the first call.
        var list = new Dictionary<string, DeviceInformation>
        {
            {
                SerialNumber,
                new DeviceInformation(SerialNumber, DeviceType.Bode500R1.GetFriendlyName(), DeviceType.Bode500R1, DeviceConnectionType.Embedded,
                 VendorId, ProductId, FirmwareVersion.Value, CommonBode500Definitions.MinimalBASVersion, BoardSerialNumber.Value)
            }
        };
        return list;
    }
    #endregion
    #region Initialization

    /// <summary>
    /// Initializes the device. Depending on the current version in the EEPROM, it will be programmed with the embedded version.
    /// </summary>
    /// <param name="serialNumber">The serial number of the device to be initialized.</param>
    public void Init([AllowNull] string? serialNumber = null)
    {
        // The serialNumber parameter is not read; the device always initializes itself under the
        // static serial number.
        Log.Write(()=> $"{nameof(Init)}: {Bode500R1Device.SerialNumber}", DefaultLogLevel);

        // Open SPI0
        this.measurementCommandDevice = SpiDevice.Create(new SpiConnectionSettings(0, 0)
        {
            ClockFrequency = 10_000_000,
            Mode = SpiMode.Mode0,
            DataBitLength = 8,
        });
        // Sends one zero byte right after the measurement SPI bus is opened, before any command is
        // written.
        this.measurementCommandDevice.WriteByte(0x00);

        // Open SPI1 (PIC32 Status Command SPI)
        this.statusCommandDevice = SpiDevice.Create(new SpiConnectionSettings(1, 0)
        {
            ClockFrequency = 10_000_000,
            Mode = SpiMode.Mode0,
            DataBitLength = 8,
        });

        // When the FPGA does not report the expected version, the four configuration pins are
        // opened; ProgramEngine and CheckFirmwareDownload dereference them, so they depend on Init
        // having taken this branch.
        if (!this.CheckFpgaVersion(false))
        {
            this.confDonePin = GpioController!.LogAndOpenPin(1, 5, PinMode.Input,
                                nameof(this.confDonePin));
            this.confDonePin.RegisterCallbackForPinValueChangedEvent(this.confDonePinChangedHandler);
            this.nStatusPin = GpioController!.LogAndOpenPin(1, 6, PinMode.Input,
                                nameof(this.nStatusPin));
            this.nStatusPin.RegisterCallbackForPinValueChangedEvent(this.nStatusChangedHandler);
            this.nConfigPin = GpioController!.LogAndOpenPin(1, 8, PinMode.Output,
                                nameof(this.nConfigPin));
            this.nInitDonePin = GpioController!.LogAndOpenPin(5, 16, PinMode.Input,
                                nameof(this.nInitDonePin));
            this.nInitDonePin.RegisterCallbackForPinValueChangedEvent(this.nInitDoneChangedHandler);
        }

        Log.Write(() => $"{nameof(Init)}: {nameof(GpioController.LogAndOpenPin)}", DebugLogLevel);
        this.transmissionReadyPin = GpioController!.LogAndOpenPin(2, 13, PinMode.Input,
                                nameof(this.transmissionReadyPin));
        this.transmissionReadyPin.RegisterCallbackForPinValueChangedEvent(PinEventTypes.Rising, this.transmissionReadyHandler);
        this.invalidCommandPin = GpioController!.LogAndOpenPin(2, 18, PinMode.Input,
                                nameof(this.invalidCommandPin));
        this.invalidCommandPin.RegisterCallbackForPinValueChangedEvent(PinEventTypes.Falling | PinEventTypes.Rising, this.invalidCommandHandler);
        this.commandFiFoOverflowPin = GpioController!.LogAndOpenPin(2, 15, PinMode.Input,
                                nameof(this.commandFiFoOverflowPin));
        this.commandFiFoOverflowPin.RegisterCallbackForPinValueChangedEvent(PinEventTypes.Rising, this.commandFiFoOverflowHandler);
        this.dataFiFoOverflowPin = GpioController!.LogAndOpenPin(2, 14, PinMode.Input,
                                nameof(this.dataFiFoOverflowPin));
        this.dataFiFoOverflowPin.RegisterCallbackForPinValueChangedEvent(PinEventTypes.Rising, this.dataFiFoOverflowHandler);
        this.ledErrorPin = GpioController!.LogAndOpenPin(4, 0, PinMode.Input, nameof(this.ledErrorPin));
        this.ledErrorPin.RegisterCallbackForPinValueChangedEvent(PinEventTypes.Rising, this.ledErrorHandler);
        this.hwResetStatePin = GpioController!.LogAndOpenPin(2, 16, PinMode.Input,
                                nameof(this.hwResetStatePin));
        this.hwResetStatePin.RegisterCallbackForPinValueChangedEvent(this.hwResetStateChangedHandler);
        this.hwResetPin = GpioController!.LogAndOpenPin(2, 17, PinMode.Output,
                                nameof(this.hwResetPin));
        // Both reset outputs start Low; Reset and ResetDevice later pulse them High for 1 ms.
        this.hwResetPin.Value = PinValue.Low;
        this.fpgaResetPin = GpioController!.LogAndOpenPin(2, 12, PinMode.Output,
                                nameof(this.fpgaResetPin));
        this.fpgaResetPin.Value = PinValue.Low;

        Log.Write(() => $"{nameof(Init)}: {nameof(I2cDevice)}", DebugLogLevel);
        // The two LM75 sensors share I2C bus 2 at adjacent addresses 72 and 73; the RTC uses bus
        // 3.
        this.temperatureDevice1 = I2cDevice.Create(new I2cConnectionSettings(2, 72));
        this.temperatureDevice2 = I2cDevice.Create(new I2cConnectionSettings(2, 73));

        Log.Write(() => $"{nameof(Init)}: {nameof(Ds1307)}", DebugLogLevel);
        this.rtcDevice = I2cDevice.Create(new I2cConnectionSettings(3, 50));
        this.rtc = new Ds1307(this.rtcDevice);

        Log.Write(() => $"{nameof(Init)}: {nameof(Lm75)}", DebugLogLevel);
        // A sensor that fails to initialize is only logged and left null, and
        // ReadSensorTemperatures then reports 0 for it.
        try
        {
            this.temperatureSensor1 = new Lm75(this.temperatureDevice1);
        }
        catch (Exception exp)
        {
            Log.Write(() => $"{nameof(this.temperatureSensor1)} could not be initialized.", LogLevel.Warning, exp);
        }

        try
        {
            this.temperatureSensor2 = new Lm75(this.temperatureDevice2);
        }
        catch (Exception exp)
        {
            Log.Write(() => $"{nameof(this.temperatureSensor2)} could not be initialized.", LogLevel.Warning, exp);
        }

        this.cpuSensor = new CpuTemperature();

        // Fires after 1 s and then every second. If the CPU temperature moves from 45.00 to 45.05
        // with the others unchanged, no event is raised; at 45.12 the new values are stored and
        // published. I/O and null-reference errors from the sensors are logged as warnings.
        this.temperatureTimer = new Timer(
            _ =>
            {
                try
                {
                    (double newCpuTemperature, double newTemperature1, double newTemperature2) = this.ReadSensorTemperatures();

                    if (Math.Abs(newCpuTemperature - this.cpuTemperature) < 0.1
                        && Math.Abs(newTemperature1 - this.temperature1) < 0.1
                        && Math.Abs(newTemperature2 - this.temperature2) < 0.1)
                    {
                        return;
                    }

                    this.cpuTemperature = newCpuTemperature;
                    this.temperature1 = newTemperature1;
                    this.temperature2 = newTemperature2;
                    this.TemperatureUpdate?.Invoke(this, new EventArgs<(double, double, double)>((newCpuTemperature, newTemperature1, newTemperature2)));
                }
                catch (IOException exp)
                {
                    Log.Write(() => exp.Message, LogLevel.Warning, exp);
                }
                catch (NullReferenceException exp)
                {
                    Log.Write(() => exp.Message, LogLevel.Warning, exp);
                }
            },
            null,
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(1));

        // An unprogrammed FPGA stops Init here: no status is read and the data interface is not
        // opened until CheckFirmwareDownload succeeds after ProgramEngine.
        if (!this.IsProgrammed)
        {
            return;
        }

        Log.Write(() => $"{nameof(Init)}: {nameof(this.WriteCommand)}", DebugLogLevel);
        GetStatusResult status = this.WriteCommand(new GetStatusCommand());
        // A non-zero power LED off time in the reported status marks the board as booting.
        this.isBooting = status.LedData.PowerLedOffTime > 0;

        Log.Write(() => $"{nameof(Init)}: {nameof(this.InitializeDataInterface)}", DebugLogLevel);
        this.InitializeDataInterface();

        Log.Write(() => $"{nameof(Init)} DONE", DefaultLogLevel);
    }

    /// <summary>
    /// Logs the overall device status.
    /// </summary>
    public void LogDeviceStatus(LogLevel logLevel)
    {
        // Reads every status pin directly, so it needs Init to have opened them.
        Log.Write(() => $"{nameof(this.IsDataReady)}: {this.IsDataReady}", logLevel);
        Log.Write(() => $"{nameof(this.invalidCommandPin)}: {this.invalidCommandPin.Value}", logLevel);
        Log.Write(() => $"{nameof(this.commandFiFoOverflowPin)}: {this.commandFiFoOverflowPin.Value}", logLevel);
        Log.Write(() => $"{nameof(this.dataFiFoOverflowPin)}: {this.dataFiFoOverflowPin.Value}", logLevel);
        Log.Write(() => $"{nameof(this.ledErrorPin)}: {this.ledErrorPin.Value}", logLevel);
        Log.Write(() => $"{nameof(this.hwResetStatePin)}: {this.hwResetStatePin.Value}", logLevel);
        Log.Write(() => $"{nameof(this.temperatureSensor1)}: {this.temperatureSensor1?.Temperature}", logLevel);
        Log.Write(() => $"{nameof(this.temperatureSensor2)}: {this.temperatureSensor2?.Temperature}", logLevel);
    }

    /// <summary>
    /// Resets the hardware.
    /// </summary>
    /// <returns><c>true</c> if operation succeeded, <c>false</c> otherwise.</returns>
    public bool Reset()
    {
        // Pulses the hardware reset line High for about 1 ms, then polls the reset-state input
        // until it reads High or ResetDeviceTimeout expires.
        this.hwResetPin!.Value = PinValue.High;
        Thread.Sleep(1);
        this.hwResetPin.Value = PinValue.Low;
        using var s = new CancellationTokenSource(CommonDefinitions.ResetDeviceTimeout);
        while (this.hwResetStatePin!.Value != PinValue.High && !s.IsCancellationRequested)
        {
            ThreadTools.WaitOne();
        }
        // The pin is read once here, so the warning and the return value are based on the same
        // reading.
        var hwResetStateValue = this.hwResetStatePin.Value; // defensive copy
        if (hwResetStateValue != PinValue.High)
        {
            Log.Write(() => $"{nameof(this.hwResetStatePin)}: {hwResetStateValue}", LogLevel.Warning);
        }

        // Succeeds only if the reset state came up High and the LED update succeeds; the off time
        // is 10 while booting and 0 otherwise, with an on time of 10.
        return hwResetStateValue == PinValue.High && this.UpdateLed(10, this.isBooting ? (byte)10 : (byte)0);
    }

    /// <summary>
    /// Resets the device.
    /// </summary>
    /// <returns><c>true</c> if operation succeeded, <c>false</c> otherwise.</returns>
    public bool ResetDevice()
    {
        Log.Write(() => $"{nameof(this.ResetDevice)}...", DefaultLogLevel);
        // Same pulse-and-wait sequence as Reset, but on the FPGA reset line; it still waits for
        // the hardware reset-state input to read High.
        this.fpgaResetPin!.Value = PinValue.High;
        Thread.Sleep(1);
        this.fpgaResetPin.Value = PinValue.Low;
        Log.Write(() => $"{nameof(this.hwResetStatePin)}...", DebugLogLevel);
        using (var s = new CancellationTokenSource(CommonDefinitions.ResetDeviceTimeout))
        {
            while (this.hwResetStatePin!.Value != PinValue.High && !s.IsCancellationRequested)
            {
                ThreadTools.WaitOne();
            }
            var hwResetStateValue = this.hwResetStatePin.Value; // defensive copy
            if (hwResetStateValue != PinValue.High)
            {
                Log.Write(() => $"{nameof(this.hwResetStatePin)}: {hwResetStateValue}", LogLevel.Warning);
            }

            Log.Write(() => $"{nameof(this.UpdateLed)}...", DebugLogLevel);
            // While booting, the LED off time sent is 0x32 (50), not the 10 used by Reset.
            return hwResetStateValue == PinValue.High && this.UpdateLed(10, this.isBooting ? (byte)0x32 : (byte)0);
        }
    }

    /// <summary>
    /// Frees the device.
    /// </summary>
    /// <param name="disposing">if set to <c>true</c> [disposing].</param>
    protected virtual void Dispose(bool disposing)
    {
        // The timer is disposed before the sensors and I2C devices that its callback reads.
        this.temperatureTimer?.Dispose();
        this.temperatureSensor1?.Dispose();
        this.temperatureSensor2?.Dispose();
        this.temperatureDevice1?.Dispose();
        this.temperatureDevice2?.Dispose();
        this.rtc?.Dispose();
        this.rtcDevice?.Dispose();
        this.measurementCommandDevice?.Dispose();
        this.statusCommandDevice?.Dispose();
        this.FpgaData?.Close();
        this.FpgaData?.Dispose();
        // Unregisters the handlers held in fields and then drops all pin references; with
        // disposing false, the SPI devices and FpgaData are disposed but their fields keep the
        // references.
        this.nStatusPin?.UnregisterCallbackForPinValueChangedEvent(this.nStatusChangedHandler);
        this.transmissionReadyPin?.UnregisterCallbackForPinValueChangedEvent(this.transmissionReadyHandler);
        this.invalidCommandPin?.UnregisterCallbackForPinValueChangedEvent(this.invalidCommandHandler);
        this.commandFiFoOverflowPin?.UnregisterCallbackForPinValueChangedEvent(this.commandFiFoOverflowHandler);
        this.dataFiFoOverflowPin?.UnregisterCallbackForPinValueChangedEvent(this.dataFiFoOverflowHandler);
        this.ledErrorPin?.UnregisterCallbackForPinValueChangedEvent(this.ledErrorHandler);
        this.confDonePin = null;
        this.nStatusPin = null;
        this.nConfigPin = null;
        this.nInitDonePin = null;
        this.fpgaResetPin = null;
        this.hwResetPin = null;
        this.hwResetStatePin = null;
        this.transmissionReadyPin = null;
        this.invalidCommandPin = null;
        this.commandFiFoOverflowPin = null;
        this.dataFiFoOverflowPin = null;
        this.ledErrorPin = null;

        Log.Write(() => $"{nameof(Bode500R1Device)} -> {nameof(this.Dispose)}={disposing}", DebugLogLevel);
        if (!disposing)
        {
            return;
        }

        this.measurementCommandDevice = null;
        this.statusCommandDevice = null;
        this.FpgaData = null;
    }

    /// <summary>
    /// Closes this instance.
    /// </summary>
    public void Close()
    {
        // Drops all DataReady subscribers before the device is disposed.
        this.DataReady = null;
        this.Dispose();
    }

    /// <summary>
    /// Programs the firmware.
    /// </summary>
    /// <param name="statusCallback">The status callback.</param>
    /// <param name="fileName">Name of the file.</param>
    /// <returns>The result of the firmware download; a timeout code if nStatusPin or confDonePin did not go high in time.</returns>
    public FirmwareErrorCode ProgramEngine(Action<double>? statusCallback, string? fileName = null)
    {
        // Uses the embedded image unless a non-blank file name is given; a file that cannot be
        // read throws from File.ReadAllBytes.
        byte[] data = FpgaImage;
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            data = File.ReadAllBytes(fileName);
        }

        Log.Write(() => $"{nameof(this.fpgaResetPin)} & {nameof(this.hwResetPin)}: {PinValue.Low}", DebugLogLevel);
        // Holds both resets Low, then drives nConfig Low for about 1 ms and back High to start
        // FPGA configuration; nStatus must then rise within ResetDeviceTimeout, or Timeout is
        // returned.
        this.fpgaResetPin!.Value = PinValue.Low;
        this.hwResetPin!.Value = PinValue.Low;

        Log.Write(() => $"{nameof(this.nConfigPin)}: {PinValue.Low}", DebugLogLevel);
        this.nConfigPin!.Value = PinValue.Low;
        Thread.Sleep(1);

        Log.Write(() => $"{nameof(this.nConfigPin)}: {PinValue.High}", DebugLogLevel);
        this.nConfigPin.Value = PinValue.High;
        using (var s = new CancellationTokenSource(CommonDefinitions.ResetDeviceTimeout))
        {
            while (this.nStatusPin!.Value != PinValue.High && !s.IsCancellationRequested)
            {
                Log.Write(() => $"{nameof(this.nStatusPin)}: {PinValue.Low}...", DebugLogLevel);
                ThreadTools.WaitOne();
            }

            if (this.nStatusPin.Value != PinValue.High)
            {
                return FirmwareErrorCode.Timeout;
            }
        }

        Log.Write(() => $"{nameof(this.nStatusPin)}: {PinValue.High}", DebugLogLevel);

        // The image goes out on SPI bus 1, chip select 1, at 52 MHz; this device exists only for
        // the transfer and is disposed afterwards.
        using (SpiDevice spi = SpiDevice.Create(new SpiConnectionSettings(1, 1)
        {
            ClockFrequency = 52_000_000,
            Mode = System.Device.Spi.SpiMode.Mode0,
            DataBitLength = 8
        }))
        {
            // The buffer is one byte longer than the image, so a zero byte follows the image data.
            int dataLength = data.Length + 1;
            if (dataLength % 1 != 0)
            {
                dataLength += 1 - (dataLength % 1);
            }

            var cpuData = new byte[dataLength];
            Span<byte> spiData = cpuData.AsSpan();
            data.CopyTo(spiData);
            // Sends chunks of up to 32768 bytes and reports progress before each one. A 70000-byte
            // image gives 70001 bytes sent as 32768, 32768 and 4465, with progress 0, about 46.8
            // and about 93.6, then 100.
            for (int i = 0; i < dataLength;)
            {
                int size = Math.Min(32_768, dataLength - i);
                // Only the last, shorter chunk is logged at debug level; full chunks are logged at
                // trace level.
                Log.Write(() => $"{nameof(data)} @ {i}+{size} / {dataLength}", size < 32_768 ? DebugLogLevel : LogLevel.Trace);
                spi.Write(spiData.Slice(i, size));
                statusCallback?.Invoke((i * 100.0) / dataLength);
                i += 32_768;
            }

            statusCallback?.Invoke(100);
        }

        Log.Write(() => $"{nameof(this.confDonePin)}: {PinValue.Low}", DebugLogLevel);
        using (var s = new CancellationTokenSource(CommonDefinitions.ResetDeviceTimeout))
        {
            // After the transfer, confDone must go High within the timeout before the start-up
            // check runs.
            while (this.confDonePin!.Value != PinValue.High && !s.IsCancellationRequested)
            {
                ThreadTools.WaitOne();
            }

            if (this.confDonePin.Value != PinValue.High)
            {
                return FirmwareErrorCode.Timeout;
            }

            Log.Write(() => $"{nameof(this.confDonePin)}: {PinValue.High}", DebugLogLevel);
        }

        return this.CheckFirmwareDownload();
    }

    /// <summary>
    /// Checks the firmware download.
    /// </summary>
    /// <returns>Ok on success, a timeout code if nInitDonePin did not go low in time, FpgaIsNotResponding if the data interface could not be initialized.</returns>
    public FirmwareErrorCode CheckFirmwareDownload()
    {
        // If nInitDone is already Low, the FPGA has started and the data interface is opened at
        // once; otherwise the code waits up to ResetDeviceTimeout for it to go Low.
        if (this.nInitDonePin!.Value == PinValue.Low)
        {
            Log.Write(() => $"{nameof(this.nInitDonePin)}: {PinValue.Low}", DebugLogLevel);
            if (!this.InitializeDataInterface())
            {
                return FirmwareErrorCode.FpgaIsNotResponding;
            }
            return FirmwareErrorCode.Ok;
        }
        
        using (var s = new CancellationTokenSource(CommonDefinitions.ResetDeviceTimeout))
        {
            Log.Write(() => $"{nameof(this.nInitDonePin)}: {PinValue.High}", DebugLogLevel);
            while (this.nInitDonePin!.Value != PinValue.Low && !s.IsCancellationRequested)
            {
                ThreadTools.WaitOne();
            }

            bool initStatus = this.nInitDonePin.Value == PinValue.Low;
            Log.Write(() => $"{nameof(this.nInitDonePin)}: {initStatus}", DebugLogLevel);
            FirmwareErrorCode returnValue = initStatus ? FirmwareErrorCode.Ok : FirmwareErrorCode.Timeout;
            if (returnValue != FirmwareErrorCode.Ok)
            {
                return returnValue;
            }

            // Returns Ok only when the data interface also opens and both resets succeed;
            // InitializeDataInterface may instead throw from its version check.
            return this.InitializeDataInterface() ? returnValue : FirmwareErrorCode.FpgaIsNotResponding;
        }
    }

    /// <summary>
    /// Writes measurement data over SPI0 to the FPGA.
    /// </summary>
    /// <param name="data">The data to be written.</param>
    /// <returns><c>true</c> if operation succeeded, <c>false</c> otherwise.</returns>
    public bool WriteMeasurement(ReadOnlySpan<byte> data)
    {
        // Always returns true; errors from the SPI write propagate as exceptions.
        this.measurementCommandDevice!.Write(data);
        return true;
    }

    /// <summary>
    /// Writes a valid command over SPI1 to the FPGA status command handler.
    /// </summary>
    /// <typeparam name="TStatusResult">The type of the result.</typeparam>
    /// <param name="command">The command.</param>
    /// <returns>TStatusResult.</returns>
    public TStatusResult WriteCommand<TStatusResult>(IStatusCommand<TStatusResult> command)
        where TStatusResult : IStatusResult
    {
        // Full-duplex exchange: the reply buffer has the same length as the request and is handed
        // back to the command to parse.
        byte[] data = command.GetWritableData();
        var result = new byte[data.Length];
        this.statusCommandDevice!.TransferFullDuplex(data, result);
        return command.ParseResult(result);
    }

    /// <summary>
    /// Reads the measurement data of a requested scan.
    /// </summary>
    /// <param name="buffer">The buffer.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The number of bytes read.</returns>
    public async Task<int> ReadMeasurementDataAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        while (!this.IsDataReady && !cancellationToken.IsCancellationRequested)
        {
            await ThreadTools.WaitOneAsync().ConfigureAwait(false);
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return 0;
        }

        // Once the read position passes 2,000,000 bytes, the stream is rewound to the start before
        // the next read.
        if (this.FpgaData!.Position > 2_000_000)
        {
            this.FpgaData.Seek(0, SeekOrigin.Begin);
        }

        // Reads into the memory that AlignTo4096Bytes returns for the caller's buffer; the result
        // is the byte count placed there, or 0 when cancelled while waiting.
        Memory<byte> alignedBuffer = buffer.AlignTo4096Bytes();
        return await this.FpgaData.ReadAsync(alignedBuffer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the calibration data.
    /// </summary>
    /// <returns>System.Byte[].</returns>
    public ReadOnlySpan<byte> ReadCalibrationData() => File.ReadAllBytes(CalibrationFilePath);

    /// <summary>
    /// Writes the calibration data.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <returns><c>true</c> if operation succeeded, <c>false</c> otherwise.</returns>
    public bool WriteCalibrationData(ReadOnlySpan<byte> data)
    {
        // Overwrites the calibration file in full and always returns true; I/O errors propagate.
        File.WriteAllBytes(CalibrationFilePath, data.ToArray());
        return true;
    }

    /// <summary>
    /// Sends the initialize values.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">nameof(this.InitValues) == null.</exception>
    public bool SendInitValues()
    {
        if (this.InitValues == null)
        {
            throw new InvalidOperationException($"{nameof(Bode500R1Device)}.{nameof(this.SendInitValues)}: {nameof(this.InitValues)}");
        }

        // Sends only the Nz part of InitValues and returns the command's OperationOk flag.
        return this.WriteCommand(new SetDeviceInitValuesCommand(this.InitValues.Nz)).OperationOk;
    }

    /// <summary>
    /// Updates the LED.
    /// </summary>
    /// <param name="onTime">The on time.</param>
    /// <param name="offTime">The off time.</param>
    /// <returns><c>true</c> if operation succeeded, <c>false</c> otherwise.</returns>
    public bool UpdateLed(byte onTime = 255, byte offTime = 0)
    {
        // Without InitValues or LED data nothing is sent and true is returned, so Reset and
        // ResetDevice then succeed on the reset line alone.
        if (this.InitValues?.LedData == null)
        {
            return true;
        }

        // The new times are written into the stored LedData, so they remain in InitValues after
        // the command is sent.
        this.InitValues.LedData.PowerLedOnTime = onTime;
        this.InitValues.LedData.PowerLedOffTime = offTime;
        var cmd = new SetLedCommand(this.InitValues.LedData);
        return this.WriteCommand(cmd).OperationOk;
    }

    #endregion

    /// <summary>
    /// Opens the specified engine.
    /// </summary>
    /// <param name="engine">The engine.</param>
    /// <exception cref="System.ArgumentNullException">engine.</exception>
    public void Open(IEngine<Bode500R1Device> engine)
    {
        this.Engine = engine ?? throw new ArgumentNullException(nameof(engine));
    }

    /// <summary>
    /// Creates the buffer listener.
    /// </summary>
    /// <returns>IBufferListener&lt;Bode500R1Device&gt;.</returns>
    public IBufferListener<Bode500R1Device> CreateBufferListener()
    {
        // Returns a new listener on every call.
        return new EmbeddedDeviceBufferListener();
    }

    /// <summary>
    /// Frees the device.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Initializes the data interface.
    /// </summary>
    /// <returns>System.Boolean.</returns>
    private bool InitializeDataInterface()
    {
        // Called with throwOnError true, so a reply without the valid-version marker throws; a
        // version mismatch only leaves IsProgrammed false, and the result is ignored here.
        this.CheckFpgaVersion(true);
        if (this.ledErrorPin.Value == PinValue.High)
        {
            this.LedError?.Invoke(this, EventArgs.Empty);
        }
        // If the block device node is missing, the flexible SPI kernel module is loaded and the
        // node is polled for until ResetDeviceTimeout expires.
        if (!File.Exists(DataPath))
        {
            Log.Write(() => $"Start: modprobe spi_nxp-fspi", DebugLogLevel);
            _ = Process.Start("modprobe", "spi_nxp-fspi");
            using (var s = new CancellationTokenSource(CommonDefinitions.ResetDeviceTimeout))
            {
                while (!File.Exists(DataPath) && !s.IsCancellationRequested)
                {
                    ThreadTools.WaitOne();
                }
            }
        }

        if (!File.Exists(DataPath))
        {
            Log.Write(() => $"{nameof(this.InitializeDataInterface)}: {false}", LogLevel.Warning);
            return false;
        }

        Log.Write(() => $"Open: {DataPath}", DebugLogLevel);
        // Opened read-only for asynchronous reads with a 4096-byte buffer;
        // ReadMeasurementDataAsync needs this stream to exist.
        this.FpgaData = new FileStream(DataPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);

        // ResetDevice runs first; because of short-circuit evaluation, Reset runs only if the FPGA
        // reset succeeded.
        return this.ResetDevice() && this.Reset();
    }

    /// <summary>
    /// Checks the fpga version.
    /// </summary>
    /// <param name="throwOnError">if set to <c>true</c> [throw on error].</param>
    /// <returns><c>true</c> if verification succeeded, <c>false</c> otherwise.</returns>
    // Note: This is a firmware fail safe for FPGA default values (e.g. 0xFF) if no
    //       proper firmware image was uploaded to the FPGA. It is called by the init function.
    private bool CheckFpgaVersion( bool throwOnError)
    {
        var result = new byte[this.getVersionCommandData.Length];
        this.statusCommandDevice!.TransferFullDuplex(this.getVersionCommandData, result);
        // Reply byte 4 must be 0x01. Otherwise the method either throws with all five bytes shown,
        // or marks the device unprogrammed and returns false.
        if (result[4] != 0x01)
        {
            if (throwOnError)
            {
                throw new InvalidOperationException($"{nameof(this.CheckFpgaVersion)}: {result[0]:X2} {result[1]:X2} {result[2]:X2} {result[3]:X2} {result[4]:X2}");
            }

            this.IsProgrammed = false;
            Log.Write(() => $"{LogMessages.NotProgrammedYet} ({result[0]:X2} {result[1]:X2} {result[2]:X2} {result[3]:X2} {result[4]:X2})", DefaultLogLevel);
            return false;
        }

        // Bytes 2 and 3 form a little-endian version: 0x34 and 0x12 give 0x1234. IsProgrammed is
        // true only if this equals the version parsed from the firmware text.
        this.fpgaVersion = (ushort)((result[3] << 8) + result[2]);
        this.IsProgrammed = this.fpgaVersion == FpgaVersion;
        Log.Write(() => $"{nameof(this.fpgaVersion)}: {this.fpgaVersion} [{FpgaVersion}] => {nameof(this.IsProgrammed)}={this.IsProgrammed}", DefaultLogLevel);
        return this.IsProgrammed;
    }
}

#nullable restore
