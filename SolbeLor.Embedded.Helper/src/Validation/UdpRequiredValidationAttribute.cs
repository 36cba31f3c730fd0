/*
 * Clears UdpAddress when UDP logging is on and the address fails UdpIpValidationAttribute's check,
 * then returns null, which counts as success; a later UDP address check on the same object then
 * reports that the address must be defined.
 */
using System.ComponentModel.DataAnnotations;

using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.ResourceLibrary;

namespace SolbeLor.Embedded.Helper.Validation
{
  internal class UdpRequiredValidationAttribute : ValidationAttribute
  {
    protected override ValidationResult? IsValid(
      object? value,
      ValidationContext validationContext)
    {
      if (validationContext.ObjectInstance is not LogSettings configObject)
      {
        return new ValidationResult(ErrorHandling.Validation_InvalidType);
      }

      if (configObject.LogSaveUdp &&
          UdpIpValidationAttribute.CheckIsValid(
            configObject.UdpAddress,
            validationContext) != ValidationResult.Success)
      {
        configObject.UdpAddress = string.Empty;
      }

      return null;
    }
  }
}
