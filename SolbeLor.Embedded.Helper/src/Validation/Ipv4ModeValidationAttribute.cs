/*
 * Adjusts an Ipv4Settings object to its mode instead of reporting errors. In DHCP mode it runs the
 * static checks of the address, subnet, gateway and DNS attributes on the object's own Ip,
 * SubnetMask, DefaultGateway, DnsAddress1 and DnsAddress2, and sets each value that fails to an
 * empty string. The object is therefore changed during validation. In Static mode nothing is
 * cleared, and apart from a wrong object type the attribute itself returns Success.
 */
using System.ComponentModel.DataAnnotations;

using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;
using SolbeLor.Embedded.ResourceLibrary;

namespace SolbeLor.Embedded.Helper.Validation
{
  internal class Ipv4ModeValidationAttribute : ValidationAttribute
  {
    protected override ValidationResult? IsValid(
      object? value,
      ValidationContext validationContext)
    {
      if (validationContext.ObjectInstance is not Ipv4Settings objectPropertyDescriptor)
      {
        return new ValidationResult(ErrorHandling.Validation_InvalidType);
      }

      if (objectPropertyDescriptor.Mode == InterfaceModeIpv4.Dhcp)
      {
        // switch to mode Dhcp, than we need to adjust all non-relevant properties
        // otherwise, the next validation would fail!
        if (Ipv4AddressValidationAttribute.CheckIfValid(
              objectPropertyDescriptor.Ip,
              validationContext) != ValidationResult.Success)
        {
          objectPropertyDescriptor.Ip = string.Empty;
        }

        if (Ipv4SubnetValidationAttribute.CheckIfValid(
              objectPropertyDescriptor.SubnetMask,
              validationContext) != ValidationResult.Success)
        {
          objectPropertyDescriptor.SubnetMask = string.Empty;
        }

        // The checks run in order on the same object, so the gateway check already sees an Ip
        // cleared above; an empty Ip no longer parses, and the gateway is then cleared too.
        if (Ipv4GatewayValidationAttribute.CheckIfValid(
              objectPropertyDescriptor.DefaultGateway,
              validationContext) != ValidationResult.Success)
        {
          objectPropertyDescriptor.DefaultGateway = string.Empty;
        }

        if (Ipv4DnsValidationAttribute.CheckIfValid(
              objectPropertyDescriptor.DnsAddress1,
              validationContext) != ValidationResult.Success)
        {
          objectPropertyDescriptor.DnsAddress1 = string.Empty;
        }

        if (Ipv4DnsValidationAttribute.CheckIfValid(
              objectPropertyDescriptor.DnsAddress2,
              validationContext) != ValidationResult.Success)
        {
          objectPropertyDescriptor.DnsAddress2 = string.Empty;
        }
      }
      else if (objectPropertyDescriptor.Mode == InterfaceModeIpv4.Static)
      {
        // Its result is not used, so Static mode never changes the object or fails here.
        Ipv4AddressValidationAttribute.CheckIfValid(
          objectPropertyDescriptor.Ip,
          validationContext);
      }

      return ValidationResult.Success;
    }
  }
}
