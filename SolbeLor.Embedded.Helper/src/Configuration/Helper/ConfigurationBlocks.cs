namespace SolbeLor.Embedded.Helper.Configuration.Helper;

/// <summary>
/// The blocks of the device settings, sent to the system configuration to say which blocks to apply.
/// Each block has one value; the other names of a block are the same value, and the group names
/// combine their blocks.
/// </summary>
[Flags]
public enum ConfigurationBlocks
{
    /// <summary>system settings: device name, description</summary>
    System = 1 << 0,
    SystemSettings = System,
    BlockEthSystem = System,

    /// <summary>network settings of the Ethernet interface</summary>
    Ethernet = 1 << 1,
    EthernetSettings = Ethernet,
    EthConfigSettings = Ethernet,
    BlockEthernetInterface = Ethernet,
    BlockEthernet0Ipv4 = Ethernet,
    BlockEthernet0Ipv6 = Ethernet,

    /// <summary>network settings of the USB interface</summary>
    Usb = 1 << 2,
    UsbSettings = Usb,
    UsbConfigSettings = Usb,
    BlockUsbInterface = Usb,
    BlockUsb0Ipv4 = Usb,
    BlockUsb0Ipv6 = Usb,

    /// <summary>LED settings</summary>
    Led = 1 << 3,
    BlockLedSettings = Led,

    /// <summary>log settings</summary>
    Log = 1 << 4,
    LogSettings = Log,
    BlockLogSettings = Log,

    /// <summary>SCPI runner settings</summary>
    ScpiRunner = 1 << 5,
    ScpiSettings = ScpiRunner,
    BlockScpiRunnerSettings = ScpiRunner,

    /// <summary>the auto start of the SCPI runner has changed</summary>
    ScpiRunnerAutoStart = 1 << 6,

    /// <summary>web interface settings: transport security</summary>
    WebInterface = 1 << 7,
    Safety = WebInterface,

    /// <summary>user settings: login</summary>
    User = 1 << 8,

    /// <summary>the settings of the device itself</summary>
    Device = System | Led | Log,

    /// <summary>the interfaces to the outside</summary>
    ExternalInterfaces = Ethernet | Usb | ScpiRunner,

    /// <summary>every block</summary>
    All = System | Ethernet | Usb | Led | Log | ScpiRunner | ScpiRunnerAutoStart | WebInterface | User,
    BlockAllBlocks = All,

    /// <summary>every block, after a reset to factory defaults</summary>
    AllAfterReset = All | 1 << 9
}
