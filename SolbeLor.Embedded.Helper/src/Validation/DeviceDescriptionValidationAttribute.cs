using SolbeLor.Embedded.Helper.Configuration.Models;
using System.ComponentModel.DataAnnotations;
using SolbeLor.Embedded.ResourceLibrary;

namespace SolbeLor.Embedded.Helper.Validation;

/// <summary>
/// Custom attribute for validating the device description.
/// </summary>
internal class DeviceDescriptionValidationAttribute : ValidationAttribute
{
    /// <summary>
    /// Validates that the description of the system settings contains only ASCII characters.
    /// </summary>
    /// <param name="value">The value of the property to be validated.</param>
    /// <param name="validationContext">Context information about the validation operation.</param>
    /// <returns>A ValidationResult indicating success or failure of the validation.</returns>
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        // The check uses the whole object instead of value, so the attribute fails on any class
        // other than SystemSettings.
        if(validationContext.ObjectInstance is not SystemSettings systemSettings)
        {
            return new (ErrorHandling.Validation_InvalidType);
        }

        // An empty description contains no characters and passes, because All on an empty sequence
        // is true.
        if(!systemSettings.Description.All(char.IsAscii))
        {
            // The member name is attached so the error appears on the Description field.
            return new (ErrorHandling.Validation_DescriptionContainsNonAscii, new []{ nameof(SystemSettings.Description) });
        }

        // Validation passed
        return ValidationResult.Success;
    }
}
