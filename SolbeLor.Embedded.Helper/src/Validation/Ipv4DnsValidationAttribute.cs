/*
 * Validates an IPv4 DNS server address held by an Ipv4Settings object. The static CheckIfValid
 * does all the work so that other attributes can call it directly, and IsValid only delegates to
 * it. The checks run in this order: the owning object must be Ipv4Settings, the value must be a
 * string, and an empty string passes at once. A non-empty string must then parse, print back
 * exactly as written, be of the InterNetwork family, and split into four dot-separated parts with
 * no '-'. Format errors carry the validated member name so they attach to that property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Sockets;

using SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;
using SolbeLor.Embedded.ResourceLibrary;

namespace SolbeLor.Embedded.Helper.Validation
{
  internal class Ipv4DnsValidationAttribute : ValidationAttribute
  {
    public static new ValidationResult CheckIfValid(
      object? value,
      ValidationContext validationContext)
    {
      if (validationContext.ObjectInstance is not Ipv4Settings configObject)
      {
        return new ValidationResult(ErrorHandling.Validation_InvalidType);
      }

      if (value is not string stringValue)
      {
        return new ValidationResult(ErrorHandling.Validation_ValueIsNull);
      }

      // An empty string means no DNS server is set and is accepted; null has already been rejected
      // above because it is not a string.
      if (string.IsNullOrEmpty(value as string))
      {
        return ValidationResult.Success!;
      }

      //
      // Try to parse
      //
      var successfulParse = IPAddress.TryParse(stringValue, out var ip);
      if (!successfulParse ||
          (successfulParse && ip is not null && !ip.ToString().Equals(stringValue)))
      {
        return new ValidationResult(
          ErrorHandling.Validation_IpHasWrongFormat,
          new List<string>
          {
            validationContext.MemberName!,
          });
      }

      //
      // No Ipv4?
      //
      if (!IsIpv4(ip))
      {
        return new ValidationResult(
          ErrorHandling.Validation_WrongIpv4Format,
          new List<string>
          {
            validationContext.MemberName!,
          });
      }

      if (!ValidIpv4Format(stringValue))
      {
        return new ValidationResult(
          ErrorHandling.Validation_WrongIpv4Format,
          new List<string>
          {
            validationContext.MemberName!,
          });
      }

      if (!successfulParse)
      {
        return new ValidationResult(
          ErrorHandling.Validation_IpHasWrongFormat,
          new List<string>
          {
            validationContext.MemberName!,
          });
      }

      //
      // Everything is fine!
      //
      return ValidationResult.Success!;
    }

    protected override ValidationResult IsValid(
      object? value,
      ValidationContext validationContext)
    {
      return CheckIfValid(value, validationContext);
    }

    private static bool IsIpv4(
      IPAddress? ipAddress)
    {
      // ReSharper disable once PatternAlwaysOfType
      return ipAddress is not null &&
             ipAddress.AddressFamily == AddressFamily.InterNetwork;
    }

    private static bool ValidIpv4Format(
      string ipAddress)
    {
      return ipAddress.Split('.').Length == 4 && !ipAddress.Contains('-');
    }
  }
}
