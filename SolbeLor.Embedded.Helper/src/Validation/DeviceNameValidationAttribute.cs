using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace SolbeLor.Embedded.Helper.Validation;

/// <summary>
/// The device name becomes the host name: 1 to 63 letters, digits and hyphens, not starting or
/// ending with a hyphen. An empty name is left to <see cref="RequiredAttribute"/>.
/// </summary>
internal partial class DeviceNameValidationAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is not string name || name.Length == 0 || HostNameRegex().IsMatch(name))
        {
            return ValidationResult.Success;
        }

        return new ValidationResult(FormatErrorMessage(validationContext.DisplayName), new[] { validationContext.MemberName! });
    }

    [GeneratedRegex("^[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?$")]
    private static partial Regex HostNameRegex();
}
