using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Sockets;

using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;
using SolbeLor.Embedded.ResourceLibrary;

namespace SolbeLor.Embedded.Helper.Validation
{
  /// <summary>
  /// An IPv4 address in dotted form (four parts, no leading zeros). It may be empty only while the
  /// interface gets its address by DHCP. Base of the gateway and subnet mask checks.
  /// </summary>
  internal class Ipv4AddressValidationAttribute : ValidationAttribute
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
        return validationContext.ObjectInstance is Ipv4Settings { Mode: InterfaceModeIpv4.Dhcp }
          ? ValidationResult.Success!
          : new ValidationResult(ErrorHandling.Validation_ValueIsNull, new[] { validationContext.MemberName! });
      }

      // The address must print back as it was written, which rejects shorthand and leading zeros.
      if (!IPAddress.TryParse(stringValue, out var ip) || !ip.ToString().Equals(stringValue))
      {
        return new ValidationResult(ErrorHandling.Validation_IpHasWrongFormat, new[] { validationContext.MemberName! });
      }

      if (ip.AddressFamily != AddressFamily.InterNetwork || stringValue.Split('.').Length != 4)
      {
        return new ValidationResult(ErrorHandling.Validation_WrongIpv4Format, new[] { validationContext.MemberName! });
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
