/*
 * Defines one upgrade step: the version it produces and a string-to-string conversion of the
 * settings XML.
 */
namespace SolbeLor.Embedded.XmlConversionValidation.Interfaces;

public interface ISettingsConverter
{
    string TargetSettingsVersion { get; }

    string Convert(string xmlObjectString);
}
