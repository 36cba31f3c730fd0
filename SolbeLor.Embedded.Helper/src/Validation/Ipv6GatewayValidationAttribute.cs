/*
 * Validates an IPv6 default gateway against the Ip and SubnetMask of the same Ipv6Settings object.
 * Both entry points first run the inherited IPv6 address check and return any failure from it.
 * They then let an empty gateway pass in every mode other than Static. CheckIfValidInternal joins
 * Ip and SubnetMask as "ip/mask" into an IPAddressRange and requires only that the gateway lies
 * inside that range.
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
  internal class Ipv6GatewayValidationAttribute : Ipv6AddressValidationAttribute
  {
    public static new ValidationResult CheckIfValid(
      object? value,
      ValidationContext validationContext)
    {
      var result = Ipv6AddressValidationAttribute.CheckIfValid(value, validationContext);
      if (result is not null)
      {
        return result;
      }

      if (validationContext.ObjectInstance is not Ipv6Settings configObject)
      {
        return new ValidationResult(ErrorHandling.Validation_InvalidType);
      }

      if (configObject.Mode != InterfaceModeIpv6.Static &&
          string.IsNullOrEmpty(value as string))
      {
        return Success;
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

      if (validationContext.ObjectInstance is not Ipv6Settings configObject)
      {
        return new ValidationResult(ErrorHandling.Validation_InvalidType);
      }

      if (configObject.Mode != InterfaceModeIpv6.Static &&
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
      if (validationContext.ObjectInstance is not Ipv6Settings configObject)
      {
        return new ValidationResult(ErrorHandling.Validation_InvalidType);
      }

      var success = IPAddress.TryParse(value as string, out var ip);

      // For example, Ip 2001:db8::10 with SubnetMask 64 gives "2001:db8::10/64"; gateway
      // 2001:db8::1 lies inside it, while 2001:db8:1::1 does not and gets the not-in-network
      // message naming the range.
      success &= IPAddressRange.TryParse(
        string.Concat(configObject.Ip, "/", configObject.SubnetMask),
        out var parsedAddressRange);

      // An unparsable gateway also lands here, because its TryParse result is folded into success.
      if (parsedAddressRange is null ||
          !success)
      {
        return new ValidationResult(ErrorHandling.Validation_DefineIpAndSubnetMaskFirst);
      }

      if (!parsedAddressRange.Contains(ip))
      {
        return new ValidationResult(string.Format(
          ErrorHandling.Validation_GatewayNotInNetwork,
          parsedAddressRange));
      }

      return Success;
    }
  }
}
