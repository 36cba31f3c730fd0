/*
 * Validates an IPv4 subnet mask held by an Ipv4Settings object. Both entry points start with the
 * inherited address check: IsValid replaces any failure from it with the subnet-format message,
 * while CheckIfValid returns it unchanged. In DHCP mode an empty mask is accepted. Otherwise
 * IsValidSubnet requires a contiguous run of leading one bits followed only by zero bits.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;

using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;
using SolbeLor.Embedded.ResourceLibrary;

namespace SolbeLor.Embedded.Helper.Validation
{
  internal class Ipv4SubnetValidationAttribute : Ipv4AddressValidationAttribute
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

    protected override ValidationResult IsValid(
      object? value,
      ValidationContext validationContext)
    {
      var result = base.IsValid(value, validationContext);
      if (result is not null)
      {
        return new ValidationResult(ErrorHandling.Validation_SubnetMaskWrongFormat);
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
      if (!IsValidSubnet(value as string))
      {
        return new ValidationResult(ErrorHandling.Validation_SubnetMaskWrongFormat);
      }

      return Success;
    }

    private static bool IsValidSubnet(
      string? subnet)
    {
      if (subnet is null)
      {
        return false;
      }

      var bytes = IPAddress.Parse(subnet).GetAddressBytes();
      var mask = (uint) bytes[0] << 24;
      mask += (uint) bytes[1] << 16;
      mask += (uint) bytes[2] << 8;
      mask += bytes[3];

      var i = 31;
      for (; i >= 0; i--)
      {
        var bit = 1u << i;
        if ((mask & bit) == 0)
        {
          break;
        }
      }

      if (i >= 24)
      {
        return false;
      }

      for (; i >= 0; i--)
      {
        var bit = 1u << i;
        if ((mask & bit) != 0)
        {
          return false;
        }
      }

      return true;
    }
  }
}
