using System.Net;
using System.Xml.Serialization;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;
using SolbeLor.Embedded.Helper.Enumerations;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Embedded.XmlConversionValidation.Helper;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.Helper.Configuration;

/// <summary>
///     This class represents a container for storing and managing USB network settings.
/// </summary>
public static class UsbIpSettingsContainer
{
    /// <summary>
    ///     Gets the USB network settings.
    /// </summary>
    public static Ipv4Settings Settings { get; private set; }

    /// <summary>
    ///     Initializes the static properties of the class.
    /// </summary>
    static UsbIpSettingsContainer()
    {
        // Runs once on first access to the class, so a missing or invalid file is replaced with
        // defaults before Settings is ever read.
        Settings = XmlSettingsFileToObject(CommonBodeDefinitions.UsbIp4DefaultSettingsFile, true);
    }

    /// <summary>
    ///     Serializes the USB network settings to an XML file.
    /// </summary>
    /// <param name="modal">The USB network settings to be serialized.</param>
    /// <param name="setFileRights">Whether or not to change the file rights of the created xml settings file. Standard false.</param>

    public static void Serialize(Ipv4Settings modal, bool setFileRights = false)
    {
        // The file is written before Settings is replaced, so if serialization throws, the
        // in-memory settings stay as they were.
        var xmlSerializer = new XmlSerializer(typeof(Ipv4Settings));
        var xmlSettings = new System.Xml.XmlWriterSettings { Indent = true };
        using var writer =
            System.Xml.XmlWriter.Create(PathHelper.ResolvePath(CommonBodeDefinitions.UsbIp4DefaultSettingsFile, true), xmlSettings);
        xmlSerializer.Serialize(writer, modal);
        Settings = modal;
        if(!setFileRights) return;

        // Gives rw-rw-r--: owner and group may write, others may only read.
        const Mono.Unix.FileAccessPermissions rights = Mono.Unix.FileAccessPermissions.UserRead |
                                                       Mono.Unix.FileAccessPermissions.UserWrite |
                                                       Mono.Unix.FileAccessPermissions.GroupRead |
                                                       Mono.Unix.FileAccessPermissions.GroupWrite |
                                                       Mono.Unix.FileAccessPermissions.OtherRead;
        // Rights and owner are applied to the unresolved file name, while the writer above used
        // the resolved path.
        FileHelper.SetUnixFileRights(CommonBodeDefinitions.UsbIp4DefaultSettingsFile, rights);
        UnixFileHelper.ChangeUnixFileOwner(CommonBodeDefinitions.UsbIp4DefaultSettingsFile, LinuxUser.Service, LinuxGroup.System);
    }

    /// <summary>
    ///     Serializes the static properties of the class to an XML file.
    /// </summary>
    private static void Serialize()
    {
        Serialize(Settings);
    }

    /// <summary>
    ///     Reads the XML settings file and converts it to an object of type <see cref="Ipv4Settings" />.
    /// </summary>
    /// <param name="filename">The File name of the settings file.</param>
    /// <param name="validateXml">Determines if the XML should be validated against the defined scheme.</param>
    /// <returns>An object of type <see cref="Ipv4Settings" />.</returns>
    private static Ipv4Settings XmlSettingsFileToObject(string filename, bool validateXml = false)
    {
        // A missing file is recreated with default values and rights, and the code then carries on
        // and reads the freshly written file.
        if (!File.Exists(filename))
        {
            var exp = new InvalidOperationException(ErrorHandling.SettingsFileMissing);
            Log.Write(() => exp.Message, "Configuration", LogLevel.Error, "SettingsContainer",
                exp);
            var backUp = GetDefaultBackupIpBlock();
            Serialize(backUp, true);
        }

        var xml = File.ReadAllText(filename);
        // On failed validation the defaults are written and returned directly, without re-reading
        // the file; here no file rights are set.
        if (validateXml)
        {
            var xmlValid = XmlValidationHelper.ValidateUsbIpXml(xml);
            if (!xmlValid)
            {
                var exp = new InvalidCastException(ErrorHandling.SettingsFileCorrupted);
                Log.Write(() => exp.Message, "WebInterface", LogLevel.Error, "SettingsContainer",
                    exp);
                var backUp = GetDefaultBackupIpBlock();
                Serialize(backUp);
                return backUp;
            }
        }

        // Reached with unvalidated XML when validateXml is false.
        return XmlConversionHelper.XmlStringToObject<Ipv4Settings>(xml);
    }

    /// <summary>
    ///     Retrieves the default backup IP block for the USB network connection.
    /// </summary>
    /// <returns>The default backup IP block as an <see cref="Ipv4Settings" /> object.</returns>
    private static Ipv4Settings GetDefaultBackupIpBlock()
        => new()
        {
            Mode = DefaultSettingsDefinition.Ipv4BackupSettingsModeUsb,
            Ip = DefaultSettingsDefinition.Ipv4BackupSettingsIpUsb,
            DefaultGateway = DefaultSettingsDefinition.Ipv4BackupSettingsDefaultGatewayUsb,
            SubnetMask = DefaultSettingsDefinition.Ipv4BackupSettingsSubnetMaskUsb,
            DnsAddress1 = DefaultSettingsDefinition.Ipv4BackupSettingsIpUsb,
            DnsAddress2 = string.Empty
        };

    /// <summary>
    ///     Generates a randomized IP block for a network connection.
    /// </summary>
    /// <returns>
    ///     An instance of the <see cref="Ipv4Settings" /> class representing the randomized IP block.
    /// </returns>
    private static Ipv4Settings GenerateRandomIpBlock()
    {
        long baseIp;

        if (File.Exists(CommonBodeDefinitions.DefaultUsbNetworkFile))
        {
            var ip = IPAddress.Parse(File.ReadAllText(CommonBodeDefinitions.DefaultUsbNetworkFile).Trim());
            // GetAddressBytes gives network order, so on a little-endian host the first octet ends
            // up in the low byte, the same layout as the random branch below.
            baseIp = BitConverter.ToUInt32(ip.GetAddressBytes());
        }
        else
        {
            var rand = new Random();
            var secondOctet = rand.Next(0, 256); // 256
            var thirdOctet = rand.Next(0, 256); // 256
            // Multiples of 4 keep the block aligned to a /30, giving 64 possible blocks per /24.
            var fourthOctet = rand.Next(0, 64) * 4; // 256/4 (/30 default available networks in a /24)
            baseIp = 10 + (secondOctet << 8) + (thirdOctet << 16) + (fourthOctet << 24);
            // Keeps the value within 32 bits, the range the IPAddress(long) constructor accepts.
            baseIp &= 0xFFFFFFFF;
        }

        var deviceIp = new IPAddress(baseIp + (1 << 24));
        var hostIp = new IPAddress(baseIp + (2 << 24));

        return new Ipv4Settings
        {
            Mode = DefaultSettingsDefinition.Ipv4BackupSettingsModeUsb,
            Ip = deviceIp.ToString(),
            DefaultGateway = hostIp.ToString(),
            SubnetMask = "255.255.255.252",
            DnsAddress1 = hostIp.ToString(),
            DnsAddress2 = string.Empty
        };
    }
}
