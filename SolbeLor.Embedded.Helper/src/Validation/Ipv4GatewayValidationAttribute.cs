/*
 * Validates an IPv4 default gateway against the Ip and SubnetMask of the same Ipv4Settings object.
 * Both entry points first run the inherited address check and return any non-null result, because
 * ValidationResult.Success is null and anything else is a failure. After that, IsValid lets an
 * empty gateway pass in DHCP mode, while the static CheckIfValid goes straight on to the network
 * checks. CheckIfValidInternal builds the network from Ip and SubnetMask. It requires the gateway
 * to lie inside that network without being the host address or either end of the range.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net;

using NetTools;

using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;
using SolbeLor.Embedded.ResourceLibrary;

namespace SolbeLor.Embedded.Helper.Validation
{
  internal class Ipv4GatewayValidationAttribute : Ipv4AddressValidationAttribute
  {
    public static new ValidationResult CheckIfValid(
      object? value,
      ValidationContext validationContext)
    {
      var result = Ipv4AddressValidationAttribute.CheckIfValid(value, validationContext);
      if (result is not null)
      {
        return result;
      }

      return CheckIfValidInternal(value, validationContext);
    }

    protected override ValidationResult IsValid(
      object? value,
      ValidationContext validationContext)
    {
      var result = base.IsValid(value, validationContext);
      if (result is not null)
      {
        return result;
      }

      if (validationContext.ObjectInstance is not Ipv4Settings configObject)
      {
        return new ValidationResult(ErrorHandling.Validation_InvalidType);
      }

      if (configObject.Mode == InterfaceModeIpv4.Dhcp &&
          string.IsNullOrEmpty(value as string))
      {
        return Success;
      }

      return CheckIfValidInternal(value, validationContext);
    }

    private static ValidationResult CheckIfValidInternal(
      object? value,
      ValidationContext validationContext)
    {
      var configObject = validationContext.ObjectInstance as Ipv4Settings;

      // The bool &= does not short-circuit, so all three parses run; a failure of any of them,
      // including an unparsable gateway, yields the define-IP-and-mask-first message.
      var success = IPAddress.TryParse(configObject?.Ip,
        out var ip);
      success &= IPAddress.TryParse(value as string, out var gateway);

      success &= IPAddressRange.TryParse(
        string.Concat(configObject?.Ip, "/", configObject?.SubnetMask),
        out var parsedAddressRange);

      if (parsedAddressRange is null ||
          !success)
      {
        return new ValidationResult(ErrorHandling.Validation_DefineIpAndSubnetMaskFirst);
      }

      if (gateway is null)
      {
        return new ValidationResult(ErrorHandling.Validation_GatewayHasWrongFormat);
      }

      // ReSharper disable once UseOperatorForReferenceEqualityComparison
      if (gateway.Equals(ip))
      {
        return new ValidationResult(ErrorHandling.Validation_GatewayNotLikeIp);
      }

      if (gateway.Equals(parsedAddressRange.End) ||
          gateway.Equals(parsedAddressRange.Begin))
      {
        return new ValidationResult(ErrorHandling.Validation_GatewayNotLikeBcOrNw);
      }

      if (!parsedAddressRange.Contains(gateway))
      {
        return new ValidationResult(string.Format(
          ErrorHandling.Validation_GatewayNotInNetwork,
          parsedAddressRange));
      }

      return Success;
    }
  }
}
