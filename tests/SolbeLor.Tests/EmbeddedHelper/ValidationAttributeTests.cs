/*
 * Validates the settings models with the DataAnnotations Validator, as the web interface's forms
 * do. Validate runs the attributes of the whole model and collects the results. ValidateMode
 * validates only Mode, and the tests use it to show that leaving static mode clears the static
 * fields. Each case changes one field of a valid static IPv4 model and looks for the matching
 * resource message, then the IPv6 gateway rule and the device name rule are checked.
 */
using System.ComponentModel.DataAnnotations;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;
using SolbeLor.Embedded.ResourceLibrary;
using Xunit;

namespace SolbeLor.Tests.EmbeddedHelper;

/// <summary>
/// The settings forms of the web interface validate their models with the data annotations.
/// </summary>
public class ValidationAttributeTests
{
    private static List<ValidationResult> Validate(object model)
    {
        var results = new List<ValidationResult>();
        // The last argument true runs every validation attribute, not only Required; the returned
        // bool is ignored, since the collected results tell more.
        Validator.TryValidateObject(model, new ValidationContext(model), results, true);
        return results;
    }

    /// <summary>
    /// The form validates a field when it changes, the whole model when it is saved.
    /// </summary>
    private static void ValidateMode(object model) =>
        Validator.TryValidateProperty(model.GetType().GetProperty("Mode")!.GetValue(model),
            new ValidationContext(model) { MemberName = "Mode" }, new List<ValidationResult>());

    /// <summary>
    /// The defaults are a valid /24 setup: address .10, gateway and DNS .1 in 192.168.0.0.
    /// </summary>
    private static Ipv4Settings StaticIpv4(string ip = "192.168.0.10", string mask = "255.255.255.0", string gateway = "192.168.0.1",
        string dns = "192.168.0.1") =>
        new() { Mode = InterfaceModeIpv4.Static, Ip = ip, SubnetMask = mask, DefaultGateway = gateway, DnsAddress1 = dns, DnsAddress2 = string.Empty };

    [Fact]
    public void StaticIpv4AddressesAreCheckedEachAgainstItsRule()
    {
        Assert.Empty(Validate(StaticIpv4()));

        // A leading zero in an octet, as in "010", fails the format check.
        Assert.Contains(Validate(StaticIpv4(ip: "192.168.0.010")), r => r.ErrorMessage == ErrorHandling.Validation_IpHasWrongFormat);
        Assert.Contains(Validate(StaticIpv4(ip: "::1")), r => r.ErrorMessage == ErrorHandling.Validation_WrongIpv4Format);
        // An empty address is reported on the Ip field, and the gateway and DNS checks add the
        // message that address and mask come first.
        var withoutAddress = Validate(StaticIpv4(ip: string.Empty));
        Assert.Contains(withoutAddress, r => r.MemberNames.Contains(nameof(Ipv4Settings.Ip)));
        Assert.Contains(withoutAddress, r => r.ErrorMessage == ErrorHandling.Validation_DefineIpAndSubnetMaskFirst);
        Assert.Contains(Validate(StaticIpv4(mask: "255.0.255.0")), r => r.ErrorMessage == ErrorHandling.Validation_SubnetMaskWrongFormat);
        Assert.Contains(Validate(StaticIpv4(gateway: "192.168.0.10")), r => r.ErrorMessage == ErrorHandling.Validation_GatewayNotLikeIp);
        Assert.Contains(Validate(StaticIpv4(gateway: "192.168.0.255")), r => r.ErrorMessage == ErrorHandling.Validation_GatewayNotLikeBcOrNw);
        Assert.Contains(Validate(StaticIpv4(gateway: "192.168.1.1")),
            r => r.ErrorMessage == string.Format(ErrorHandling.Validation_GatewayNotInNetwork, "192.168.0.0/24"));
    }

    [Fact]
    public void WrongNameServerIsReportedOnItsOwnField()
    {
        // A DNS address with three octets must give exactly one result, on DnsAddress1 alone, so
        // no other field reports it.
        var results = Validate(StaticIpv4(dns: "192.168.0"));

        var result = Assert.Single(results);
        Assert.Equal([nameof(Ipv4Settings.DnsAddress1)], result.MemberNames);
    }

    [Fact]
    public void DhcpClearsStaticFieldsThatNoLongerValidate()
    {
        // DHCP with static fields that would fail in static mode.
        var settings = new Ipv4Settings { Mode = InterfaceModeIpv4.Dhcp, Ip = "192.168.0.300", SubnetMask = "255.255.255.0", DefaultGateway = "10.0.0.1", DnsAddress1 = "x" };

        ValidateMode(settings);

        Assert.Empty(Validate(settings));
        // The invalid address, gateway and DNS become empty, while the valid mask stays.
        Assert.Equal((string.Empty, "255.255.255.0", string.Empty, string.Empty),
            (settings.Ip, settings.SubnetMask, settings.DefaultGateway, settings.DnsAddress1));
    }

    [Fact]
    public void Ipv6GatewayMustLieInTheNetworkOfAStaticAddress()
    {
        var settings = new Ipv6Settings
        {
            Mode = InterfaceModeIpv6.Static, Ip = "2001:db8::10", SubnetMask = "ffff:ffff:ffff:ffff::", DefaultGateway = "2001:db8::1"
        };
        Assert.Empty(Validate(settings));

        // 2001:db9::1 lies outside 2001:db8::/64, the network of the address and its /64 mask.
        settings.DefaultGateway = "2001:db9::1";
        Assert.Contains(Validate(settings), r => r.ErrorMessage == string.Format(ErrorHandling.Validation_GatewayNotInNetwork, "2001:db8::/64"));

        // Switching to autoconfiguration and validating Mode clears the gateway, so the whole
        // model passes again.
        settings.Mode = InterfaceModeIpv6.AutoConfiguration;
        ValidateMode(settings);
        Assert.Empty(Validate(settings));
        Assert.Equal(string.Empty, settings.DefaultGateway);
    }

    [Fact]
    public void DeviceNameMustBeAHostName()
    {
        var settings = new SystemSettings { DeviceName = "Bode500-lab2", Description = "bench" };
        Assert.Empty(Validate(settings));

        // A leading hyphen, a space, an underscore and a 64-character label all break host name
        // rules; a label may have at most 63 characters.
        foreach (var name in new[] { "-lab", "lab 2", "lab_2", new string('a', 64) })
        {
            settings.DeviceName = name;
            Assert.Contains(Validate(settings), r => r.MemberNames.Contains(nameof(SystemSettings.DeviceName)));
        }
    }
}
