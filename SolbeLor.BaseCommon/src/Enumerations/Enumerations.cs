using System;

namespace SolbeLor.BaseCommon.Enumerations;

/// <summary>
/// Declares the device status.
/// </summary>
[Serializable]
public enum DeviceStatus
{
    /// <summary>
    /// Each status sits in its own hex digit, but the enum has no Flags attribute.
    /// </summary>
    Unknown     = 0x0000,
    Booted      = 0x0010,
    Ready       = 0x0100,
    InUse       = 0x1000,
    SoftwareUpdate       = 0x10000,
    SystemConfiguration  = 0x100000,
    /// <summary>
    /// The device's host did not answer.
    /// </summary>
    OfflineOrUnavailable = 0x1000000,
    // Other names of the same states, as the devices of the measurement layer set them.
    LockedForLocal = InUse,
    Free = Ready,
}

/// <summary>
/// All is the union of the three groups; a new group must also be added to All.
/// </summary>
[Flags]
public enum DeviceGroup
{
    Unknown = 0,
    Bode100 = 1 << 0,
    Bode500 = 1 << 1,
    Franeo  = 1 << 2,
    All     = Bode100 | Bode500 | Franeo
}

public enum DeviceConnectionType
{
    Unknown              = 0,
    Usb                  = 1,
    Internal             = 2,
    Ethernet             = 4,
    EthernetViaUsb       = 8,
    Virtual              = 128,
    // Other names of the same connections, as the device layer calls them.
    // ToString gives each value's first name; a name added here can take its place: check every value.
    UsbWcid              = Usb,
    LibUsbDotNet         = Usb,
    Embedded             = Internal,
    Simulation           = Virtual,
    Nic                  = Ethernet,
    // Other names, as the discovery of remote devices calls them: found by mDNS or reached over the
    // network (server and client), or through the network adapter of the device's USB port.
    MdnsService          = Ethernet,
    SerialPort           = EthernetViaUsb,
    Lan                  = EthernetViaUsb,
    Emulator             = Virtual,
    NotSupported         = Unknown,
    // Other names, as the SCPI server ranks the devices it may take after a USB device: the board's
    // own device, then a simulated one.
    OpenSslPipeline      = Internal,
    CreonPipeline        = Virtual,
    /// <summary>
    /// Ethernet belongs to RealDeviceConnection but not to LocalConnection; Virtual belongs to
    /// neither. Test membership with a bitwise AND against the composite.
    /// </summary>
    LocalConnection      = Usb | Internal | EthernetViaUsb,
    RealDeviceConnection = Usb | Internal | Ethernet | EthernetViaUsb,
}

//Announcement for electronics, will be fix for all devices which want to implement the Bode Analyzer Suite interface
//Additional properties to device list and main title bar
// Display capabilities
//Naming
//Trace (on or off)
//Stimulus
//Receiver
//Source Power
//Connectors
//Reference Frequency Input In and Out
//ExtTrig In and Out
//ExtSource on and off
//Receiver overload protection on or off concept has to be in the lower level 
[Flags]
public enum DeviceCapabilities : long
{
    //if reference is set, bode should not switch off the reference generation
    None                            = 0L,
    MeasureGainPhase                = 1L << 0,
    InternalReferenceReceiver1      = 1L << 1,
    SwitchReceiver2ToOutput         = 1L << 2,
    MeasureAudioFrequencyRange      = 1L << 3,
    MeasureRadioFrequencyRange      = 1L << 4,
    InternalGainPhaseCalibration    = 1L << 5,
    InternalImpedanceCalibration    = 1L << 6,
    ExternalHighImpedanceInputs     = 1L << 7,
    ExternalOhm50Inputs             = 1L << 8,
    LinearHighImpedanceInputs       = 1L << 9,
    LinearOhm50Inputs               = 1L << 10,
    ExternalDcCoupling              = 1L << 11,
    ExternalAcCoupling              = 1L << 12, //HV L bridging
    MeasureInputVoltage             = 1L << 13,
    ExternalAttenuation0dB          = 1L << 13,
    ExternalAttenuation10dB         = 1L << 14,
    ExternalAttenuation20dB         = 1L << 15,
    ExternalAttenuation30dB         = 1L << 16,
    ExternalAttenuation40dB         = 1L << 17,
    InternalAttenuation0dB          = 1L << 18,
    InternalAttenuation10dB         = 1L << 19,
    InternalAttenuation20dB         = 1L << 20,
    InternalAttenuation30dB         = 1L << 21,
    InternalAttenuation40dB         = 1L << 22,
    LinearAttenuation0dB            = 1L << 23,

    AuxiliaryMeasurement            = 1L << 24, //like acceleration sensor 
    HardwareStatus                  = 1L << 25, //eg. power over thresh should lead to a shutdown
    DeviceColor                     = 1L << 26, //Franeo, Bode analyzer suite shows color for face/device
    LinearPath                      = 1L << 27, //Franeo50 and Franeo800(BNC)
    MeasureOverloadDirectly         = 1L << 28, //Franeo, Receiver out-of-range, overload measurement
    //User can configure this
    ExternalTriggerIn               = 1L << 29,
    ExternalTriggerOut              = 1L << 30,
    ExternalReferenceFrequency      = 1L << 31,

    /// <summary>
    /// Bits 32 and above need the long shift; as an int, 1 &lt;&lt; 32 would give 1.
    /// </summary>
    TemperatureSensorCpu            = 1L << 32, //User should be written a warning if too hot
    TemperatureSensorSource         = 1L << 33, 
    TemperatureSensorLocalOscillator= 1L << 34, 
    UsbPdStatus                     = 1L << 35,
    RealTimeClock                   = 1L << 36,
    EmbeddedScpiServer              = 1L << 37,
    //The device chooses the attenuation of the receivers itself
    InternalAttenuatorAutoSwitch    = 1L << 38,
    ExternalAttenuatorAutoSwitch    = 1L << 39,
    LinearSweepInternalAttenuatorAutoSwitch = 1L << 40,

    /// <summary>
    /// Composite masks; HasFlag on one of them needs every listed bit set.
    /// </summary>
    CanMeasureImpedanceOnePort      = InternalReferenceReceiver1 | SwitchReceiver2ToOutput,
    HasInternalCalibration          = InternalReferenceReceiver1 | InternalGainPhaseCalibration | InternalImpedanceCalibration,
    HasInputImpedanceSwitch         = ExternalHighImpedanceInputs | ExternalOhm50Inputs,
    HasExternalAcDcCoupling         = ExternalDcCoupling | ExternalAcCoupling,

    /// <summary>
    /// Through HasInternalCalibration this includes InternalReferenceReceiver1, so together with
    /// SwitchReceiver2ToOutput, Bode100 also covers CanMeasureImpedanceOnePort.
    /// </summary>
    Bode100  = MeasureGainPhase |
               HasInternalCalibration |
               SwitchReceiver2ToOutput |
               MeasureAudioFrequencyRange |
               MeasureRadioFrequencyRange |
               HasInputImpedanceSwitch |
               HasExternalAcDcCoupling |
               MeasureInputVoltage |
               ExternalAttenuation10dB |
               ExternalAttenuation20dB |
               ExternalAttenuation30dB |
               ExternalAttenuation40dB |
               InternalAttenuation0dB |
               InternalAttenuation10dB |
               InternalAttenuation20dB,

    /// <summary>
    /// One-port impedance but no internal calibration bits, and only 20 dB of external attenuation.
    /// </summary>
    Bode500  = MeasureGainPhase |
               CanMeasureImpedanceOnePort |
               MeasureAudioFrequencyRange |
               MeasureRadioFrequencyRange |
               HasInputImpedanceSwitch |
               LinearOhm50Inputs |
               HasExternalAcDcCoupling |
               MeasureInputVoltage |
               ExternalAttenuation20dB |
               InternalAttenuation0dB |
               LinearAttenuation0dB |
               HardwareStatus |
               DeviceColor |
               LinearPath |
               MeasureOverloadDirectly |
               ExternalTriggerIn |
               ExternalTriggerOut |
               ExternalReferenceFrequency |
               TemperatureSensorCpu |
               TemperatureSensorSource |
               TemperatureSensorLocalOscillator |
               UsbPdStatus |
               RealTimeClock |
               EmbeddedScpiServer,

    /// <summary>
    /// No impedance or internal calibration bits; only 50-ohm external inputs with AC coupling.
    /// </summary>
    Franeo800  = MeasureGainPhase |
                 MeasureAudioFrequencyRange |
                 MeasureRadioFrequencyRange | 
                 ExternalOhm50Inputs |
                 ExternalAcCoupling |
                 MeasureInputVoltage |
                 ExternalAttenuation10dB |
                 ExternalAttenuation20dB |
                 ExternalAttenuation30dB |
                 ExternalAttenuation40dB |
                 InternalAttenuation0dB |
                 InternalAttenuation10dB |
                 InternalAttenuation20dB |
                 AuxiliaryMeasurement
}
