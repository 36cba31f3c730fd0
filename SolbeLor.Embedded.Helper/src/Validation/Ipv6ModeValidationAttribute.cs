/*
 * Clears IPv6 settings that fail validation whenever the mode is not Static, changing the
 * Ipv6Settings object during validation. Ip, SubnetMask and both DNS addresses go through the IPv6
 * address check, and the gateway goes through the gateway check. Each value that fails is set to
 * an empty string. In Static mode nothing is touched, and apart from a wrong object type the
 * attribute returns Success.
 */
using System.ComponentModel.DataAnnotations;

using SolbeLor.Embedded.ResourceLibrary;

using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;

namespace SolbeLor.Embedded.Helper.Validation
{
  internal class Ipv6ModeValidationAttribute : ValidationAttribute
  {
    protected override ValidationResult? IsValid(
      object? value,
      ValidationContext validationContext)
    {
      if (validationContext.ObjectInstance is not Ipv6Settings objectPropertyDescriptor)
      {
        return new ValidationResult(ErrorHandling.Validation_InvalidType);
      }

      if (objectPropertyDescriptor.Mode != InterfaceModeIpv6.Static)
      {
        // switch to mode other than static, than we need to adjust all non-relevant properties
        // otherwise, the next validation would fail!
        if (Ipv6AddressValidationAttribute.CheckIfValid(
              objectPropertyDescriptor.Ip,
              validationContext) != ValidationResult.Success)
        {
          objectPropertyDescriptor.Ip = string.Empty;
        }

        // The subnet mask goes through the plain address check, so it survives only in a form that
        // check accepts.
        if (Ipv6AddressValidationAttribute.CheckIfValid(
              objectPropertyDescriptor.SubnetMask,
              validationContext) != ValidationResult.Success)
        {
          objectPropertyDescriptor.SubnetMask = string.Empty;
        }

        // This runs after Ip and SubnetMask, so the gateway check builds its range from their
        // already-cleared values.
        if (Ipv6GatewayValidationAttribute.CheckIfValid(
              objectPropertyDescriptor.DefaultGateway,
              validationContext) != ValidationResult.Success)
        {
          objectPropertyDescriptor.DefaultGateway = string.Empty;
        }

        if (Ipv6AddressValidationAttribute.CheckIfValid(
              objectPropertyDescriptor.DnsAddress1,
              validationContext) != ValidationResult.Success)
        {
          objectPropertyDescriptor.DnsAddress1 = string.Empty;
        }

        if (Ipv6AddressValidationAttribute.CheckIfValid(
              objectPropertyDescriptor.DnsAddress2,
              validationContext) != ValidationResult.Success)
        {
          objectPropertyDescriptor.DnsAddress2 = string.Empty;
        }
      }

      return ValidationResult.Success;
    }
  }
}
