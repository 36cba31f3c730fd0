using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Sockets;

using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;
using SolbeLor.Embedded.ResourceLibrary;

namespace SolbeLor.Embedded.Helper.Validation
{
  /// <summary>
  /// An IPv6 address (also the form of the IPv6 subnet mask). It may be empty in every mode but
  /// Static, and the name servers may always be empty. Base of the gateway check.
  /// </summary>
  internal class Ipv6AddressValidationAttribute : ValidationAttribute
  {
    /// <summary>
    /// The result of a valid value (null), for the checks of the derived attributes.
    /// </summary>
    protected static ValidationResult Success => ValidationResult.Success!;

    /// <summary>
    /// Returns null (<see cref="ValidationResult.Success"/>) if the value is valid.
    /// </summary>
    public static ValidationResult CheckIfValid(
      object? value,
      ValidationContext validationContext)
    {
      if (value is not null and not string)
      {
        return new ValidationResult(ErrorHandling.Validation_InvalidType);
      }

      var stringValue = value as string;
      if (string.IsNullOrEmpty(stringValue))
      {
        return validationContext.ObjectInstance is Ipv6Settings { Mode: not InterfaceModeIpv6.Static } ||
               validationContext.MemberName is nameof(Ipv6Settings.DnsAddress1) or nameof(Ipv6Settings.DnsAddress2)
          ? ValidationResult.Success!
          : new ValidationResult(ErrorHandling.Validation_ValueIsNull, new[] { validationContext.MemberName! });
      }

      if (!IPAddress.TryParse(stringValue, out var ip) || ip.AddressFamily != AddressFamily.InterNetworkV6)
      {
        return new ValidationResult(ErrorHandling.Validation_IpHasWrongFormat, new[] { validationContext.MemberName! });
      }

      return ValidationResult.Success!;
    }

    protected override ValidationResult? IsValid(
      object? value,
      ValidationContext validationContext)
    {
      return CheckIfValid(value, validationContext);
    }
  }
}
