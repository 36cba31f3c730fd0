/*
 * Validates the UDP log target address of a LogSettings object, reading UdpAddress from the object
 * and ignoring the value argument. An empty address passes only while LogSaveUdp is off; with UDP
 * logging on, it fails with the must-be-defined message. A non-empty address is checked even when
 * UDP logging is off. It must parse as an IP address of either family and print back exactly as
 * written, and errors always name UdpAddress as the member.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Net;

using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.ResourceLibrary;

namespace SolbeLor.Embedded.Helper.Validation
{
  internal class UdpIpValidationAttribute : ValidationAttribute
  {
    public static new ValidationResult CheckIsValid(object? value,
      ValidationContext validationContext)
    {
      if (validationContext.ObjectInstance is not LogSettings configObject)
      {
        return new ValidationResult(ErrorHandling.Validation_InvalidType);
      }

      if (!configObject.LogSaveUdp && string.IsNullOrEmpty(configObject.UdpAddress))
      {
        return ValidationResult.Success!;
      }

      if (string.IsNullOrEmpty(configObject.UdpAddress))
      {
        return new ValidationResult(ErrorHandling.Validation_UdpPortAndAddressMustBeDefined,
          new List<string>
          {
            nameof(LogSettings.UdpAddress),
          });
      }

      //
      // Try to parse
      //
      var successfulParse = IPAddress.TryParse(configObject.UdpAddress, out var ip);
      if (!successfulParse ||
          (successfulParse && ip is not null && !ip.ToString().Equals(configObject.UdpAddress)))
      {
        return new ValidationResult(
          ErrorHandling.Validation_IpHasWrongFormat,
          new List<string>
          {
            nameof(LogSettings.UdpAddress),
          });
      }

      if (!successfulParse)
      {
        return new ValidationResult(
          ErrorHandling.Validation_IpHasWrongFormat,
          new List<string>
          {
            nameof(LogSettings.UdpAddress),
          });
      }

      //
      // Everything is fine!
      //
      return ValidationResult.Success!;
    }

    protected override ValidationResult? IsValid(
      object? value,
      ValidationContext validationContext)
    {
      return CheckIsValid(value, validationContext);
    }
  }
}
