using CommandLine;
using SolbeLor.Embedded.Helper.Properties;

namespace SolbeLor.Embedded.BoardInit;

/// <summary>
/// Available parameters for this board init tool.
/// </summary>
public class Parameter
{
    #region Properties
    /// <summary>
    /// Get or sets a value indicating whether the device should show its serial number.
    /// </summary>
    [Option('s', "showTpmSerial", Required = false, Default = false,
        ResourceType = typeof(Resources), HelpText = "HelpTextTpmSerial")]
    public bool ShowTpmSerial { get; set; }

    /// <summary>
    /// Get or sets a value indicating whether the device should write its serial number.
    /// </summary>
    [Option('w', "writeTpmSerial", Required = false, 
        ResourceType = typeof(Resources), HelpText = "HelpTextWriteSerialNumber")]
    public string? WriteSerialNumber { get; set; }

    /// <summary>
    /// Get or sets value indicating which tpm authorization code should be used.
    /// </summary>
    [Option("tpmAuthorizationCode", Required = false, 
        ResourceType = typeof(Resources), HelpText = "HelpTextTpmAuthorizationCode")]
    public string? TpmAuthorizationCode { get; set; }

    /// <summary>
    /// Get or sets value indicating if the debug log should be saved via udp.
    /// </summary>
    [Option("logIp", Default = "", Required = false, 
        ResourceType = typeof(Resources), HelpText = "HelpTextLogIp")]
    public string? LogUdpIp { get; set; }

    /// <summary>
    /// Get or sets value indicating if the device should test the reset pin or not.
    /// </summary>
    [Option("testReset", Required = false, Default = false, 
        ResourceType = typeof(Resources), HelpText = "HelpTextTestReset")]
    public bool TestResetPin { get; set; }

    /// <summary>
    /// Get or sets value indicating if the device should test its background task.
    /// </summary>
    [Option("testBG", Required = false, Default = false, 
        ResourceType = typeof(Resources), HelpText = "HelpTextTestBackgroundTask")]
    public bool TestBackgroundTask { get; set; }

    /// <summary>
    /// Get or sets value indicating if the device should run device specific tests or not.
    /// </summary>
    [Option('t', "runTests", Required = false, Default = false, 
        ResourceType = typeof(Resources), HelpText = "HelpTextRunDeviceTests")]
    public bool RunDeviceTests { get; set; }

    /// <summary>
    /// Get or sets value indicating if the device should set its default initial values.
    /// </summary>
    [Option('i', "initialInit", Required = false, Default = false, 
        ResourceType = typeof(Resources), HelpText = "HelpTextInitialInit")]
    public bool InitialInit { get; set; }

    /// <summary>
    /// Get or sets value indicating for which serial number the oki certificate should be generated.
    /// </summary>
    [Option('g', "generateCsrForSerialnumber", Required = false, Default = "", 
        ResourceType = typeof(Resources), HelpText = "HelpTextGenerateCsrForSerialnumber")]
    public string GenerateOkiCertificateForSerialnumber { get; set; }

    /// <summary>
    /// Get or sets value indicating which oki certification code should be used.
    /// </summary>
    [Option("okiAccessToken", Required = false, Default = "", 
        ResourceType = typeof(Resources), HelpText = "HelpTextOkiAccessToken")]
    public string OkiAccessToken { get; set; }

    /// <summary>
    /// Get or sets value indicating which mac address the usb should use.
    /// </summary>
    [Option("setUsbMacAddress", Required = false, Default = "",
        ResourceType = typeof(Resources), HelpText = "HelpTextSetUsbMacAddress")]
    public string SetUsbMacAddress { get; set; }

    /// <summary>
    /// Get or sets value indicating which mac address the ethernet0 should use.
    /// </summary>
    [Option("setEth0MacAddress", Required = false, Default = "",
        ResourceType = typeof(Resources), HelpText = "HelpTextSetEth0MacAddress")]
    public string SetEth0MacAddress { get; set; }

    /// <summary>
    /// Get or sets value indicating which ip address the usb should use.
    /// </summary>
    [Option("setUsbIpAddress", Required = false, Default = "",
        ResourceType = typeof(Resources), HelpText = "HelpTextSetUsbIpAddress")]
    public string SetUsbIpAddress { get; set; }

    /// <summary>
    /// Get or sets value indicating if the board should read its som information from the som eeprom.
    /// </summary>
    [Option("readSomInfo", Required = false, Default = false,
        ResourceType = typeof(Resources), HelpText = "HelpTextReadSomInfo")]
    public bool ReadSomInfo { get; set; }

    /// <summary>
    /// Get or sets value indicating if the board should write new production date.
    /// </summary>
    [Option("writeProductionDate", Required = false, Default = "",
        ResourceType = typeof(Resources), HelpText = "HelpTextWriteProductionDate")]
    public string WriteProductionDate { get; set; }

    /// <summary>
    /// Get or sets value indicating what kind of oki url should be used.
    /// </summary>
    [Option("okiUrl", Required = false, Default = "",
        ResourceType = typeof(Resources), HelpText = "HelpTextOkiUrl")]
    public string OkiUrl { get; set; }

    /// <summary>
    /// Get or sets a value indicating if the board should get usb pd configuration.
    /// </summary>
    [Option("getUsbPdConfig", Required = false, Default = false,
        ResourceType = typeof(Resources), HelpText = "HelpTextGetUsbPdConfig")]
    public bool GetUsbPdConfig { get; set; }

    /// <summary>
    /// Get or sets a value indicating if the board should set usb pd configuration.
    /// </summary>
    [Option("setUsbPdConfig", Required = false, Default = "",
        ResourceType = typeof(Resources), HelpText = "HelpTextSetUsbPdConfig")]
    public string SetUsbPdConfig { get; set; }

    /// <summary>
    /// Get or sets value indicating if the board should clear its tpm.
    /// </summary>
    [Option("clearTpm", Required = false, Default = false,
        ResourceType = typeof(Resources), HelpText = "HelpTextClearTpm")]
    public bool ClearTpm { get; set; }
    #endregion
}
